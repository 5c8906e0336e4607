// Stand-in for AdvancedCompany: the hook of its mobile terminal store that names each item's section.
using System;

namespace AdvancedCompany.Terminal {
    public static class StoreSections {
        /// <summary>Decides an item's section: null puts it under ITEMS, "" leaves it out.</summary>
        public static Func<Item, string> ItemSection;
    }
}
