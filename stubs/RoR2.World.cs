// Stand-in for the host game (RoR2): run, world, camera, HUD, chat and interactables, written from the plugin's calls.
namespace RoR2
{
    public class ChestBehavior { }
}
