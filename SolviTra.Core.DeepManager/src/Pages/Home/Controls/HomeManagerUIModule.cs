/*
 * Registers three home view models with an Autofac container and maps four home view model types
 * to their view types. The two parts are independent, so neither depends on when the other runs.
 */
using System;
using System.Collections.Generic;
using Autofac;
using SolviTra.Core.DeepManager.Pages.Home.Controls;
using SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Home.Controls.Views;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls
{
    public class HomeManagerUIModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Per-dependency scope builds a new view model on every resolve, so no two consumers
            // share one instance.
            builder.RegisterType<HomeRecentProjectViewModel>().InstancePerDependency();
            builder.RegisterType<HomeStartViewModel>().InstancePerDependency();
            builder.RegisterType<HomeSampleViewModel>().InstancePerDependency();
        }
    }

    public class HomeManagerUIViewLocator
    {
        /// <summary>
        /// Indexer assignment overwrites any existing key rather than throwing, so repeat calls are
        /// idempotent and the last writer for a type wins.
        /// </summary>
        public static void Register(Dictionary<Type, Type> viewModelViewMap)
        {

            viewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels.HomeManagerViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.Views.HomeManagerView);
            viewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels.HomeRecentProjectViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.Views.HomeRecentProjectView);
            viewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels.HomeStartViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.Views.HomeStartView);
            viewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels.HomeSampleViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.Views.HomeSampleView);
        }

    }
}
