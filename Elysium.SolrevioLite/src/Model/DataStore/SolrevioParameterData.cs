/*
 * Holds the parameter sets for one translation between a source and a target CAD id. A writer set
 * and a reader set are created under the section names the caller passes, plus one fixed extra
 * set, and two lists are kept for internal writer and reader sets.
 */
using System.Collections.Generic;

namespace Elysium.SolrevioLite.Model.DataStore
{
    public class SolrevioParameterData
    {
        /// <summary>
        /// Every set and list is created here, so none is null after construction; the two internal
        /// lists start empty.
        /// </summary>
        public SolrevioParameterData(string sourceCadId, string targetCadId, string writerSection, string readerSection)
        {
            SourceCadId = sourceCadId;
            TargetCadId = targetCadId;
            WriterParameters = new Solrevio.Model.SolrevioParameterSet(writerSection);
            ReaderParameters = new Solrevio.Model.SolrevioParameterSet(readerSection);
            DekParameters = new Solrevio.Model.SolrevioParameterSet("DEK");
            InternalWriterParameters = new List<Solrevio.Model.SolrevioParameterSet>();
            InternalReaderParameters = new List<Solrevio.Model.SolrevioParameterSet>();
        }

        public string SourceCadId { get; set; }
        public string TargetCadId { get; set; }
        public Solrevio.Model.SolrevioParameterSet WriterParameters { get; set; }
        public Solrevio.Model.SolrevioParameterSet ReaderParameters { get; set; }
        public Solrevio.Model.SolrevioParameterSet DekParameters { get; set; }
        public List<Solrevio.Model.SolrevioParameterSet> InternalWriterParameters { get; set; }
        public List<Solrevio.Model.SolrevioParameterSet> InternalReaderParameters { get; set; }
    }
}
