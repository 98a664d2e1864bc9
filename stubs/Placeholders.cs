// Stand-in placeholders: one empty type in each host namespace that the plugin names only in `using` lines
// (and that no other stand-in file covers), so those lines compile.
namespace HG { public static class ArrayUtils { } }
namespace MonoMod.RuntimeDetour { public class Hook { } }
namespace TemporaryEffectPrefabs { public class TemporaryEffectPrefab { } }
