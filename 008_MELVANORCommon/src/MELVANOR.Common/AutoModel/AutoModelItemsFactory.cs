/*
 * Builds AutoModel items, passing 12L to the base factory. Every filter it creates requires
 * IsAutoModel to be true, and every item it adds is marked IsAutoModel right after the base
 * insertion, so its own filter finds the models it adds.
 */
using System.Data;
using Atis.Aquilon2.Core;
using MELVANOR.Common.Configs;
using XL.Base.Common.Core;
using XL.Base.Common.Core.A2;
using XL.Base.Common.Tree;
using XL.Base.Common.Database;
using XL.Base.Common.Query;
using XL.Base.UtilsContainer;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.AutoModel
{
    public class AutoModelItemsFactory : DefaultCoreItemsFactory<AutoModel>
    {
        public AutoModelItemsFactory() : base(12L)
        {
        }

        public override Query CreateNewFilter()
        {
            return CreateNewEmptyFilter().Condition("IsAutoModel", true);
        }

        protected override void PostAddItem(Item item, IDbTransaction transaction)
        {
            base.PostAddItem(item, transaction);
            item.SetItemProperty("IsAutoModel", true);
        }
    }
}
