using System.Collections.ObjectModel;
using System.Linq;
using UnitsNet;

namespace EldaRia.EN1991
{
    /// <summary>
    /// Terrain categories of EN 1991-1-4 Table 4.1 with their roughness length z0 and minimum
    /// height zmin.
    /// </summary>
    internal class TerrainCategory
    {
        private TerrainCategory(string id, double z0Meters, double zminMeters)
        {
            Id = id;
            Z0 = Length.FromMeters(z0Meters);
            Zmin = Length.FromMeters(zminMeters);
        }

        /// <summary>
        /// Roman numeral of the standard ("0", "I" ... "IV"); also the key saved in JSON and used
        /// for the translated description.
        /// </summary>
        internal string Id { get; }
        internal Length Z0 { get; }
        internal Length Zmin { get; }

        /// <summary>0: sea or coastal area exposed to the open sea.</summary>
        internal static TerrainCategory Sea { get; } = new TerrainCategory("0", 0.003, 1);
        /// <summary>I: lakes or flat, horizontal area with negligible vegetation and without obstacles.</summary>
        internal static TerrainCategory Lakes { get; } = new TerrainCategory("I", 0.01, 1);
        /// <summary>II: low vegetation such as grass and isolated obstacles at least 20 obstacle heights apart.</summary>
        internal static TerrainCategory Agriculture { get; } = new TerrainCategory("II", 0.05, 2);
        /// <summary>III: regular cover of vegetation or buildings, or obstacles at most 20 obstacle heights apart (villages, suburbs, forest).</summary>
        internal static TerrainCategory Suburban { get; } = new TerrainCategory("III", 0.3, 5);
        /// <summary>IV: at least 15 % of the surface covered with buildings higher than 15 m on average.</summary>
        internal static TerrainCategory Urban { get; } = new TerrainCategory("IV", 1.0, 10);

        internal static ReadOnlyCollection<TerrainCategory> All { get; } =
            new ReadOnlyCollection<TerrainCategory>(new[] { Sea, Lakes, Agriculture, Suburban, Urban });

        /// <summary>
        /// Null for an unknown id.
        /// </summary>
        internal static TerrainCategory FromId(string id) => All.FirstOrDefault(c => c.Id == id);
    }
}
