/*
 * Each sealed view passes a fixed ResicoFlavor to the shared ResicoView base constructor and adds
 * no members of its own.
 */
using ControlCfdiFiscal.Core.Resico;

namespace ControlCfdiFiscal;

/// <summary>RESICO PF view.</summary>
public sealed class ResicoPfView : ResicoView
{
    public ResicoPfView() : base(ResicoFlavor.PersonaFisica) { }
}

/// <summary>RESICO PM view.</summary>
public sealed class ResicoPmView : ResicoView
{
    /// <summary>
    /// Mirrors ResicoPfView but passes PersonaMoral instead.
    /// </summary>
    public ResicoPmView() : base(ResicoFlavor.PersonaMoral) { }
}
