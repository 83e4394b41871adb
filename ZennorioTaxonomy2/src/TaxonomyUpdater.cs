/*
 * Loads the embedded taxonomy database: the resource stream is rewound to position 0, parsed by
 * EmbeddedTaxonomyDatabase.LoadFrom, and then disposed by the using block.
 */
using System.IO;

namespace Zennorio.Taxonomy2
{
    public static class TaxonomyUpdater
    {
        private static TaxonomyDatabase LoadDatabaseAndCloseStream(Stream stream)
        {
            stream.Position = 0;
            return EmbeddedTaxonomyDatabase.LoadFrom(stream, false);
        }

        public static TaxonomyDatabase LoadEmbeddedDatabase()
        {
            using (var stream = EmbeddedTaxonomyDatabase.GetEmbeddedDatabaseStream())
            {
                return LoadDatabaseAndCloseStream(stream);
            }
        }
    }
}
