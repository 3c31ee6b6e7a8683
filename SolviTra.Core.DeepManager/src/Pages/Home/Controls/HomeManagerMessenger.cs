/*
 * An empty class with only a parameterless constructor and no state.
 */
namespace SolviTra.Core.DeepManager.Pages.Home.Controls
{
    public class HomeManagerMessenger
    {
        public HomeManagerMessenger() { }
    }
}
