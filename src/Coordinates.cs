using System;
using System.Globalization;
using Decal.Adapter;

namespace MosswartMassacre
{
    /// <summary>
    /// A map position: east-west and north-south in map units (one unit is 240 m) and Z in
    /// metres.
    /// </summary>
    public class Coordinates
    {
        public const double MetresPerUnit = 240;

        public double EW { get; }
        public double NS { get; }
        public double Z { get; }

        public Coordinates(double ew, double ns, double z)
        {
            EW = ew;
            NS = ns;
            Z = z;
        }

        /// <summary>The logged-in character's position; the origin when it has none.</summary>
        public static Coordinates Me
        {
            get
            {
                var cf = CoreManager.Current.CharacterFilter;
                return Utils.GetWorldObjectCoordinates(CoreManager.Current.WorldFilter[cf.Id]) ?? new Coordinates(0, 0, 0);
            }
        }

        /// <summary>Distance on the map in metres, leaving height out.</summary>
        public double DistanceToFlat(Coordinates other)
        {
            double dEW = (other.EW - EW) * MetresPerUnit;
            double dNS = (other.NS - NS) * MetresPerUnit;
            return Math.Sqrt(dEW * dEW + dNS * dNS);
        }

        /// <summary>As the game writes it, for example "12.3N, 45.6E".</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}{1}, {2:F1}{3}",
                Math.Abs(NS), NS >= 0 ? "N" : "S", Math.Abs(EW), EW >= 0 ? "E" : "W");
        }
    }
}
