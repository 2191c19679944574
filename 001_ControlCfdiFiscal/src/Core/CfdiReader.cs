using System.Security.Cryptography;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core;
