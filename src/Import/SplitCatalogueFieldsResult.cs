/*
 * Result holder pairing a success flag with catalogue field updates and an error message.
 */
using System.Collections.Generic;
using PriraTor.ObjectiveEcmApi;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Import
{
    internal class SplitCatalogueFieldsResult
    {
        public bool Success { get; set; }
        public List<UpdateCatalogueFields> CatalogueFields { get; set; }
        public string ErrorMessage { get; set; }
    }
}
