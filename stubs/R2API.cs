// Stand-in for R2API's skin item-display overrides (SkinIDRS): keeps each group per skin and item.
using System.Collections.Generic;
using RoR2;

namespace R2API
{
    public static class SkinIDRS
    {
        public static readonly Dictionary<SkinDef, Dictionary<ItemDef, DisplayRuleGroup>> overrides = new Dictionary<SkinDef, Dictionary<ItemDef, DisplayRuleGroup>>();

        public static void AddGroupOverride(SkinDef skinDef, ItemDef itemDef, DisplayRuleGroup displayRuleGroup)
        {
            if (!overrides.TryGetValue(skinDef, out var groups)) overrides[skinDef] = groups = new Dictionary<ItemDef, DisplayRuleGroup>();
            groups[itemDef] = displayRuleGroup;
        }
    }
}
