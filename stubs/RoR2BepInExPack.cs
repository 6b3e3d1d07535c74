// Stand-in for RoR2BepInExPack's GameAssetPathsBetter: the Addressables keys of the game's assets that
// the plugin loads, each named after its path.
namespace RoR2BepInExPack
{
    public static class GameAssetPathsBetter
    {
        public static class RoR2_Base_CritGlasses
        {
            public const string CritGlasses_asset = "RoR2/Base/CritGlasses/CritGlasses.asset";
            public const string DisplayGlasses_prefab = "RoR2/Base/CritGlasses/DisplayGlasses.prefab";
        }

        public static class RoR2_DLC1_CritGlassesVoid
        {
            public const string CritGlassesVoid_asset = "RoR2/DLC1/CritGlassesVoid/CritGlassesVoid.asset";
            public const string DisplayGlassesVoid_prefab = "RoR2/DLC1/CritGlassesVoid/DisplayGlassesVoid.prefab";
        }

        public static class RoR2_Base_Hoof
        {
            public const string Hoof_asset = "RoR2/Base/Hoof/Hoof.asset";
            public const string DisplayHoof_prefab = "RoR2/Base/Hoof/DisplayHoof.prefab";
        }

        public static class RoR2_DLC1_LunarSun
        {
            public const string LunarSun_asset = "RoR2/DLC1/LunarSun/LunarSun.asset";
            public const string DisplaySunHead_prefab = "RoR2/DLC1/LunarSun/DisplaySunHead.prefab";
            public const string DisplaySunHeadNeck_prefab = "RoR2/DLC1/LunarSun/DisplaySunHeadNeck.prefab";
        }
    }
}
