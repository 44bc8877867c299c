// Stand-in for the LookingGlass plug-in's proc coefficient table (LookingGlass.ItemStatsNameSpace),
// which the mod finds by reflection when the host marks LookingGlass loaded.
using System.Collections.Generic;

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ProcCoefficientData
    {
        public static Dictionary<string, float> skills = new Dictionary<string, float>();
    }
}
