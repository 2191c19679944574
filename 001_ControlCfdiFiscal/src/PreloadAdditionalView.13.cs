using System.Windows.Controls;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView : UserControl
{
}
