using Autofac;

namespace SolviTra.Core.Recipe
{
    /// <summary>
    /// Registration module for recipe types; the app resolves none yet, so it registers nothing.
    /// </summary>
    public class RecipeModule : Module
    {
    }
}
