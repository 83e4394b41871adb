/*
 * Opens CSV files embedded as manifest resources in this assembly and builds a TaxonomyDatabase
 * from a caller-supplied database stream plus the embedded legacy-name and discontinued-id maps.
 * Each resource getter throws a plain Exception when its resource is absent, so callers never
 * receive a null stream.
 */
using System;
using System.IO;

namespace Zennorio.Taxonomy2 {
    static class EmbeddedTaxonomyDatabase {
        internal static Stream GetEmbeddedDatabaseStream() {
            // The name must match the namespace-qualified manifest resource name exactly; any
            // mismatch makes GetManifestResourceStream return null and triggers the throw below.
            Stream dbStream = typeof(EmbeddedTaxonomyDatabase).Assembly.GetManifestResourceStream("Zennorio.Taxonomy2.taxonomy.csv");

            if (dbStream == null) {
                throw new Exception("Embedded taxonomy.csv file is missing!");
            }

            return dbStream;
        }

        static Stream GetEmbeddedLegacyMappingStream() {
            Stream mapStream = typeof(EmbeddedTaxonomyDatabase).Assembly.GetManifestResourceStream("Zennorio.Taxonomy2.legacy_taxonomy_name_to_id_map.csv");

            if (mapStream == null) {
                throw new Exception("Embedded legacy_taxonomy_name_to_id_map.csv file is missing!");
            }

            return mapStream;
        }

        static Stream GetEmbeddedDiscontinuedMappingStream() {
            Stream discontinuedMapStream = typeof(EmbeddedTaxonomyDatabase).Assembly.GetManifestResourceStream("Zennorio.Taxonomy2.discontinued_id_map.csv");

            if (discontinuedMapStream == null) {
                throw new Exception("Embedded discontinued_id_map.csv file is missing!");
            }

            return discontinuedMapStream;
        }

        /// <exception cref="CsvParserException">When parsing of the provided database file fails.</exception>
        internal static TaxonomyDatabase LoadFrom(Stream dbStream, bool leaveOpen) {
            // Both map streams are opened anew on each call.
            TaxonomyDatabase db = TaxonomyDatabase.ParseFile(dbStream, GetEmbeddedLegacyMappingStream(), GetEmbeddedDiscontinuedMappingStream(), leaveOpen);

            // Runs only after parsing succeeds; a parse failure throws before this line.
            db.FillConstants();

            return db;
        }
    }
}
