using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using Microsoft.Win32;
using Application = System.Windows.Application;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView : UserControl
{
    private sealed partial record ConceptRow601
    {
    }
}
