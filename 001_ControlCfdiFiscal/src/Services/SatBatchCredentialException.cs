/*
 * Wraps a coded credential failure for one RFC; SafeDescription appends the code and a
 * continuation note, while ToString returns fixed text without the message.
 */
using ControlCfdiFiscal.Core;
using System.Collections.Concurrent;

namespace ControlCfdiFiscal.Services
{
    internal sealed class SatBatchCredentialException : InvalidOperationException
    {
        public SatBatchCredentialException(string code, string message) : base(message) => Code = code;
        internal string Code { get; }
        internal string SafeDescription => Message + " Código: " + Code + ". El avance de este RFC se conserva; los demás RFC continúan.";
        public override string ToString() => "Incidencia local de e.firma (credenciales omitidas)";
    }
}
