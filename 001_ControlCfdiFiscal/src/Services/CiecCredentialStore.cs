/*
 * Declares three state enums: Ok, Old or Missing; a portal access lifecycle; and TLS outcome
 * kinds.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

enum CiecVcState { Ok, Old, Missing }
enum CiecAccessState
{
    Starting, Loading, AccessRequired, PortalReady, EmptyPage, UnknownPage, Blocked, LoadFailed, BrowserFailed, Closed
}
enum CiecTlsVerdict { Ok, Certificate, Network, Other }
