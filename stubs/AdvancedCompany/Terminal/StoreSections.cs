// Stand-in for AdvancedCompany: its mobile terminal store, which lists the items under named sections.
using System;
using System.Collections.Generic;

namespace AdvancedCompany.Terminal {
    public static class StoreSections {
        public const string Items = "ITEMS";

        /// <summary>Decides an item's section: null puts it under ITEMS, "" leaves it out.</summary>
        public static Func<Item, string> ItemSection;

        /// <summary>The store's items by section: ITEMS first, the others in order of first use.</summary>
        public static List<KeyValuePair<string, List<Item>>> Sort(IEnumerable<Item> items) {
            var sections = new List<KeyValuePair<string, List<Item>>> { new(Items, new List<Item>()) };
            foreach (var item in items) {
                if (item == null) continue;
                string section = ItemSection?.Invoke(item) ?? Items;
                if (section == "") continue;
                var found = sections.Find(s => s.Key == section);
                if (found.Value == null) sections.Add(found = new(section, new List<Item>()));
                found.Value.Add(item);
            }
            sections.RemoveAll(s => s.Value.Count == 0);
            return sections;
        }
    }
}
