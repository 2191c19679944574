/*
 * Supplies one year's monthly ISR bracket tables, keyed by calendar month, as read-only lists of
 * bracket rows. ForMonth checks the year and month, then wraps the matching row array from Tables,
 * found at index month - 1. Each month holds 11 rows in ascending order. Each row's lower limit is
 * one cent above the previous row's upper limit, and the last row has a null upper limit, so it is
 * open-ended. The limits and fixed fees grow with the month number. For example, the first row's
 * upper limit is 844.59 in month 1, 1689.18 in month 2 and 2533.77 in month 3.
 */
using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.Core
{
    /// <summary>
    /// Tabla mensual de ISR 2026 — Anexo 8 de la RMF 2026 (DOF 28/12/2025).
    ///
    /// 12 tablas (meses 1-12) × 11 renglones; límites y cuota fija en pesos con
    /// 2 decimales, tasa sobre el excedente expresada en porcentaje (1.92 = 1.92%).
    /// </summary>
    public static class Isr2026Tariffs
    {
        /// <summary>
        /// Public constant that names the published document the rows below were taken from. It
        /// sits beside the hash and version label so all three describe the same data set.
        /// </summary>
        public const string SourceUrl =
            "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/anexos/Anexo-8-RMF-2026_DOF-28122025.pdf";

        /// <summary>
        /// Public constant of 64 hexadecimal characters, the length of a SHA-256 digest written in
        /// hex. Nothing in this class compares it against anything.
        /// </summary>
        public const string SourceSha256 = "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4";

        /// <summary>
        /// Public text label for this exact set of tables. If a row below changes, this label, the
        /// source link and the hash together no longer describe the data.
        /// </summary>
        public const string Version = "2026-Anexo8-BVI-DOF28122025-v1";

        /// <summary>
        /// Tabla mensual de ISR 2026. Solo 2026 está sembrada — un ejercicio
        /// distinto es incorrecto, no faltante.
        /// </summary>
        public static IReadOnlyList<IsrBracket> ForMonth(int year, int month)
        {
            // Rejects every year except 2026, because the class holds data for that year only. It
            // also keeps month within 1 to 12, so month - 1 is always a valid index from 0 to 11.
            // Without the month check, month 0 or 13 would fail later with an index error instead
            // of this clearer argument error.
            if (year != 2026 || month < 1 || month > 12)
            {
                // The exception carries a message but no parameter name. The same exception type
                // is raised whether the year or the month is wrong, so callers cannot tell from
                // the type which one failed.
                throw new ArgumentException("Sólo se admite el ejercicio 2026 y meses del 1 al 12.");
            }
            // Array.AsReadOnly wraps the shared month array instead of copying it, and each call
            // creates a new wrapper. Callers cannot replace rows through the returned list,
            // because its mutating members throw NotSupportedException. They still see the same
            // IsrBracket instances that every other caller gets.
            return Array.AsReadOnly(Tables[month - 1]);
        }

        /// <summary>
        /// Jagged array with 12 inner arrays in calendar order, so the outer position equals month
        /// - 1. Reordering the inner arrays would silently hand out the wrong month. The readonly
        /// modifier only stops the outer array from being reassigned; the inner arrays stay
        /// writable from inside this class. Each row passes the lower limit, the upper limit (or
        /// null), the fixed fee and the rate in percent, in that order. The fixed fee of each row
        /// equals the previous row's fee plus its rate applied to its width. For month 1, row 3
        /// gives 16.22 + (7168.51 − 844.60) × 6.40% = 16.22 + 404.73 = 420.95. Likewise, row 2
        /// gives (844.59 − 0.01) × 1.92% = 16.2159, which rounds to 16.22.
        /// </summary>
        private static readonly IsrBracket[][] Tables = new IsrBracket[][]
        {
            // Mes 1
            new[]
            {
                new IsrBracket(0.01m, 844.59m, 0.00m, 1.92m),
                new IsrBracket(844.60m, 7168.51m, 16.22m, 6.40m),
                new IsrBracket(7168.52m, 12598.02m, 420.95m, 10.88m),
                new IsrBracket(12598.03m, 14644.64m, 1011.68m, 16.00m),
                new IsrBracket(14644.65m, 17533.64m, 1339.14m, 17.92m),
                new IsrBracket(17533.65m, 35362.83m, 1856.84m, 21.36m),
                new IsrBracket(35362.84m, 55736.68m, 5665.16m, 23.52m),
                new IsrBracket(55736.69m, 106410.50m, 10457.09m, 30.00m),
                new IsrBracket(106410.51m, 141880.66m, 25659.23m, 32.00m),
                new IsrBracket(141880.67m, 425641.99m, 37009.69m, 34.00m),
                new IsrBracket(425642.00m, null, 133488.54m, 35.00m)
            },

            // Mes 2
            new[]
            {
                new IsrBracket(0.01m, 1689.18m, 0.00m, 1.92m),
                new IsrBracket(1689.19m, 14337.02m, 32.44m, 6.40m),
                new IsrBracket(14337.03m, 25196.04m, 841.90m, 10.88m),
                new IsrBracket(25196.05m, 29289.28m, 2023.36m, 16.00m),
                new IsrBracket(29289.29m, 35067.28m, 2678.28m, 17.92m),
                new IsrBracket(35067.29m, 70725.66m, 3713.68m, 21.36m),
                new IsrBracket(70725.67m, 111473.36m, 11330.32m, 23.52m),
                new IsrBracket(111473.37m, 212821.00m, 20914.18m, 30.00m),
                new IsrBracket(212821.01m, 283761.32m, 51318.46m, 32.00m),
                new IsrBracket(283761.33m, 851283.98m, 74019.38m, 34.00m),
                new IsrBracket(851283.99m, null, 266977.08m, 35.00m)
            },

            // Mes 3
            new[]
            {
                new IsrBracket(0.01m, 2533.77m, 0.00m, 1.92m),
                new IsrBracket(2533.78m, 21505.53m, 48.66m, 6.40m),
                new IsrBracket(21505.54m, 37794.06m, 1262.85m, 10.88m),
                new IsrBracket(37794.07m, 43933.92m, 3035.04m, 16.00m),
                new IsrBracket(43933.93m, 52600.92m, 4017.42m, 17.92m),
                new IsrBracket(52600.93m, 106088.49m, 5570.52m, 21.36m),
                new IsrBracket(106088.50m, 167210.04m, 16995.48m, 23.52m),
                new IsrBracket(167210.05m, 319231.50m, 31371.27m, 30.00m),
                new IsrBracket(319231.51m, 425641.98m, 76977.69m, 32.00m),
                new IsrBracket(425641.99m, 1276925.97m, 111029.07m, 34.00m),
                new IsrBracket(1276925.98m, null, 400465.62m, 35.00m)
            },

            // Mes 4
            new[]
            {
                new IsrBracket(0.01m, 3378.36m, 0.00m, 1.92m),
                new IsrBracket(3378.37m, 28674.04m, 64.88m, 6.40m),
                new IsrBracket(28674.05m, 50392.08m, 1683.80m, 10.88m),
                new IsrBracket(50392.09m, 58578.56m, 4046.72m, 16.00m),
                new IsrBracket(58578.57m, 70134.56m, 5356.56m, 17.92m),
                new IsrBracket(70134.57m, 141451.32m, 7427.36m, 21.36m),
                new IsrBracket(141451.33m, 222946.72m, 22660.64m, 23.52m),
                new IsrBracket(222946.73m, 425642.00m, 41828.36m, 30.00m),
                new IsrBracket(425642.01m, 567522.64m, 102636.92m, 32.00m),
                new IsrBracket(567522.65m, 1702567.96m, 148038.76m, 34.00m),
                new IsrBracket(1702567.97m, null, 533954.16m, 35.00m)
            },

            // Mes 5
            new[]
            {
                new IsrBracket(0.01m, 4222.95m, 0.00m, 1.92m),
                new IsrBracket(4222.96m, 35842.55m, 81.10m, 6.40m),
                new IsrBracket(35842.56m, 62990.10m, 2104.75m, 10.88m),
                new IsrBracket(62990.11m, 73223.20m, 5058.40m, 16.00m),
                new IsrBracket(73223.21m, 87668.20m, 6695.70m, 17.92m),
                new IsrBracket(87668.21m, 176814.15m, 9284.20m, 21.36m),
                new IsrBracket(176814.16m, 278683.40m, 28325.80m, 23.52m),
                new IsrBracket(278683.41m, 532052.50m, 52285.45m, 30.00m),
                new IsrBracket(532052.51m, 709403.30m, 128296.15m, 32.00m),
                new IsrBracket(709403.31m, 2128209.95m, 185048.45m, 34.00m),
                new IsrBracket(2128209.96m, null, 667442.70m, 35.00m)
            },

            // Mes 6
            new[]
            {
                new IsrBracket(0.01m, 5067.54m, 0.00m, 1.92m),
                new IsrBracket(5067.55m, 43011.06m, 97.32m, 6.40m),
                new IsrBracket(43011.07m, 75588.12m, 2525.70m, 10.88m),
                new IsrBracket(75588.13m, 87867.84m, 6070.08m, 16.00m),
                new IsrBracket(87867.85m, 105201.84m, 8034.84m, 17.92m),
                new IsrBracket(105201.85m, 212176.98m, 11141.04m, 21.36m),
                new IsrBracket(212176.99m, 334420.08m, 33990.96m, 23.52m),
                new IsrBracket(334420.09m, 638463.00m, 62742.54m, 30.00m),
                new IsrBracket(638463.01m, 851283.96m, 153955.38m, 32.00m),
                new IsrBracket(851283.97m, 2553851.94m, 222058.14m, 34.00m),
                new IsrBracket(2553851.95m, null, 800931.24m, 35.00m)
            },

            // Mes 7
            new[]
            {
                new IsrBracket(0.01m, 5912.13m, 0.00m, 1.92m),
                new IsrBracket(5912.14m, 50179.57m, 113.54m, 6.40m),
                new IsrBracket(50179.58m, 88186.14m, 2946.65m, 10.88m),
                new IsrBracket(88186.15m, 102512.48m, 7081.76m, 16.00m),
                new IsrBracket(102512.49m, 122735.48m, 9373.98m, 17.92m),
                new IsrBracket(122735.49m, 247539.81m, 12997.88m, 21.36m),
                new IsrBracket(247539.82m, 390156.76m, 39656.12m, 23.52m),
                new IsrBracket(390156.77m, 744873.50m, 73199.63m, 30.00m),
                new IsrBracket(744873.51m, 993164.62m, 179614.61m, 32.00m),
                new IsrBracket(993164.63m, 2979493.93m, 259067.83m, 34.00m),
                new IsrBracket(2979493.94m, null, 934419.78m, 35.00m)
            },

            // Mes 8
            new[]
            {
                new IsrBracket(0.01m, 6756.72m, 0.00m, 1.92m),
                new IsrBracket(6756.73m, 57348.08m, 129.76m, 6.40m),
                new IsrBracket(57348.09m, 100784.16m, 3367.60m, 10.88m),
                new IsrBracket(100784.17m, 117157.12m, 8093.44m, 16.00m),
                new IsrBracket(117157.13m, 140269.12m, 10713.12m, 17.92m),
                new IsrBracket(140269.13m, 282902.64m, 14854.72m, 21.36m),
                new IsrBracket(282902.65m, 445893.44m, 45321.28m, 23.52m),
                new IsrBracket(445893.45m, 851284.00m, 83656.72m, 30.00m),
                new IsrBracket(851284.01m, 1135045.28m, 205273.84m, 32.00m),
                new IsrBracket(1135045.29m, 3405135.92m, 296077.52m, 34.00m),
                new IsrBracket(3405135.93m, null, 1067908.32m, 35.00m)
            },

            // Mes 9
            new[]
            {
                new IsrBracket(0.01m, 7601.31m, 0.00m, 1.92m),
                new IsrBracket(7601.32m, 64516.59m, 145.98m, 6.40m),
                new IsrBracket(64516.60m, 113382.18m, 3788.55m, 10.88m),
                new IsrBracket(113382.19m, 131801.76m, 9105.12m, 16.00m),
                new IsrBracket(131801.77m, 157802.76m, 12052.26m, 17.92m),
                new IsrBracket(157802.77m, 318265.47m, 16711.56m, 21.36m),
                new IsrBracket(318265.48m, 501630.12m, 50986.44m, 23.52m),
                new IsrBracket(501630.13m, 957694.50m, 94113.81m, 30.00m),
                new IsrBracket(957694.51m, 1276925.94m, 230933.07m, 32.00m),
                new IsrBracket(1276925.95m, 3830777.91m, 333087.21m, 34.00m),
                new IsrBracket(3830777.92m, null, 1201396.86m, 35.00m)
            },

            // Mes 10
            new[]
            {
                new IsrBracket(0.01m, 8445.90m, 0.00m, 1.92m),
                new IsrBracket(8445.91m, 71685.10m, 162.20m, 6.40m),
                new IsrBracket(71685.11m, 125980.20m, 4209.50m, 10.88m),
                new IsrBracket(125980.21m, 146446.40m, 10116.80m, 16.00m),
                new IsrBracket(146446.41m, 175336.40m, 13391.40m, 17.92m),
                new IsrBracket(175336.41m, 353628.30m, 18568.40m, 21.36m),
                new IsrBracket(353628.31m, 557366.80m, 56651.60m, 23.52m),
                new IsrBracket(557366.81m, 1064105.00m, 104570.90m, 30.00m),
                new IsrBracket(1064105.01m, 1418806.60m, 256592.30m, 32.00m),
                new IsrBracket(1418806.61m, 4256419.90m, 370096.90m, 34.00m),
                new IsrBracket(4256419.91m, null, 1334885.40m, 35.00m)
            },

            // Mes 11
            new[]
            {
                new IsrBracket(0.01m, 9290.49m, 0.00m, 1.92m),
                new IsrBracket(9290.50m, 78853.61m, 178.42m, 6.40m),
                new IsrBracket(78853.62m, 138578.22m, 4630.45m, 10.88m),
                new IsrBracket(138578.23m, 161091.04m, 11128.48m, 16.00m),
                new IsrBracket(161091.05m, 192870.04m, 14730.54m, 17.92m),
                new IsrBracket(192870.05m, 388991.13m, 20425.24m, 21.36m),
                new IsrBracket(388991.14m, 613103.48m, 62316.76m, 23.52m),
                new IsrBracket(613103.49m, 1170515.50m, 115027.99m, 30.00m),
                new IsrBracket(1170515.51m, 1560687.26m, 282251.53m, 32.00m),
                new IsrBracket(1560687.27m, 4682061.89m, 407106.59m, 34.00m),
                new IsrBracket(4682061.90m, null, 1468373.94m, 35.00m)
            },

            // Mes 12
            new[]
            {
                new IsrBracket(0.01m, 10135.11m, 0m, 1.92m),
                new IsrBracket(10135.12m, 86022.11m, 194.59m, 6.40m),
                new IsrBracket(86022.12m, 151176.19m, 5051.37m, 10.88m),
                new IsrBracket(151176.20m, 175735.66m, 12140.13m, 16.00m),
                new IsrBracket(175735.67m, 210403.69m, 16069.64m, 17.92m),
                new IsrBracket(210403.70m, 424353.97m, 22282.14m, 21.36m),
                new IsrBracket(424353.98m, 668840.14m, 67981.92m, 23.52m),
                new IsrBracket(668840.15m, 1276925.98m, 125485.07m, 30.00m),
                new IsrBracket(1276925.99m, 1702567.97m, 307910.81m, 32.00m),
                new IsrBracket(1702567.98m, 5107703.92m, 444116.23m, 34.00m),
                new IsrBracket(5107703.93m, null, 1601862.46m, 35.00m)
            }
        };
    }
}
