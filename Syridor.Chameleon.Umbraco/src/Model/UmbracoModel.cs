/*
 * Umbraco content item model; its behaviour comes from BaseModel, which receives the optional
 * parent repository.
 */
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;

namespace Syridor.Chameleon.Umbraco.Model
{
    /// <summary>
    /// One Umbraco content item.
    /// </summary>
    public class UmbracoModel : BaseModel
    {
        public UmbracoModel(IBaseRepository parentRepository = null) : base(parentRepository) {}
    }
}
