/*
 * Declares seven states of a SAT download request; Desconocido is the default.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;
public enum SatDownloadRequestState { Desconocido, Aceptada, EnProceso, Terminada, Error, Rechazada, Vencida }
