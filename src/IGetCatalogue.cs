/*
 * Abstracts fetching one Catalogue by its id, returned as a task.
 */
using System.Threading.Tasks;
using PriraTor.ObjectiveEcmApi;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    internal interface IGetCatalogue
    {
        Task<Catalogue> GetCatalogueById(string id);
    }
}
