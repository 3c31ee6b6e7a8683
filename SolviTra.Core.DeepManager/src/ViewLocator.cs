/*
 * Picks the Avalonia control to show for a view model object. The constructor fills one
 * type-to-type map, first through each module's Register call and then with this application's own
 * shell and page entries. Avalonia calls Match to decide whether this template applies and Build
 * to create the control. Build looks up the exact runtime type and creates the view through its
 * parameterless constructor. When any step fails, it returns a text block with a message instead
 * of throwing.
 */
using System;
using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Controls.Templates;

using SolviTra.Avalonia.Authorization;
using SolviTra.Avalonia.Common.Notification;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls;
using SolviTra.Core.DeepManager.Pages.Home.Controls;
using SolviTra.Core.DeepManager.Pages.Setting.Controls;
using SolviTra.Core.DeepManager.Pages.Test;
using SolviTra.Core.DeepManager.Pages.Train;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.DeepManager.Shell.Controls.Views;

namespace SolviTra.Core.DeepManager;

public class ViewLocator : IDataTemplate
{
    public ViewLocator()
    {
        // Keys are view model types and values are the view types built for them.
        ViewModelViewMap = new Dictionary<Type, Type>();

        // Order matters: indexer assignments below overwrite earlier entries, so if a Register
        // call added one of the same view model types, the explicit entry here wins.
        NotificationUIViewLocator.Register(ViewModelViewMap);
        DialogUIViewLocator.Register(ViewModelViewMap);
        AuthorizationUIViewLocator.Register(ViewModelViewMap);
        HomeManagerUIViewLocator.Register(ViewModelViewMap);
        DataSetManagerUIViewLocator.Register(ViewModelViewMap);
        SettingManagerUIViewLocator.Register(ViewModelViewMap);
        TrainManagerUIViewLocator.Register(ViewModelViewMap);
        TestManagerUIViewLocator.Register(ViewModelViewMap);

        // Splash
        ViewModelViewMap[typeof(SplashViewModel)] = typeof(SplashView);

        // Shells
        ViewModelViewMap[typeof(MainWindowViewModel)] = typeof(MainWindowView);

        // Pages
        ViewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels.HomeViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.Views.HomeView);

        // Titlebar
        ViewModelViewMap[typeof(TitleBarViewModel)] = typeof(TitleBarView);

        // Statusbar
        ViewModelViewMap[typeof(StatusLeftBarViewModel)] = typeof(StatusLeftBarView);
        ViewModelViewMap[typeof(StatusRightBarViewModel)] = typeof(StatusRightBarView);

        // HomePage
        ViewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels.HomePageViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Home.Controls.Views.HomePageView);

        // DataSetPage
        ViewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels.DataSetPageViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views.DataSetPageView);

        // TrainPage
        ViewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels.TrainPageViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Train.Controls.Views.TrainPageView);

        // TestPage
        ViewModelViewMap[typeof(SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels.TestPageViewModel)] = typeof(SolviTra.Core.DeepManager.Pages.Test.Controls.Views.TestPageView);
    }

    /// <summary>
    /// The getter returns the live dictionary, so pairs can still be added after construction and
    /// Build will see them.
    /// </summary>
    public Dictionary<Type, Type> ViewModelViewMap { get; }

    public Control Build(object? data)
    {
        // A null view model yields a placeholder text block rather than an exception.
        if (data is null)
            return new TextBlock { Text = "ViewModel 이 null 이었음." };

        var type = data.GetType();

        // Lookup uses the exact runtime type, so a subclass of a mapped view model finds no entry
        // unless it is mapped itself.
        if (!ViewModelViewMap.TryGetValue(type, out var viewType))
            return new TextBlock { Text = $"ViewModel 에 매핑 가능한 View 타입을 찾을 수 없음: {type.FullName}" };

        // A new view instance is created on every call; this needs a public parameterless
        // constructor, and Activator throws when the view type has none.
        if (Activator.CreateInstance(viewType) is Control control)
            return control;

        // Reached when the mapped type can be created but the instance is not a Control.
        return new TextBlock { Text = $"매핑된 View 타입이 Control 을 상속받지 않음: {type.FullName}" };
    }

    /// <summary>
    /// Match checks only the ViewModelBase base type, so a matching object without a map entry
    /// still reaches Build and gets the fallback text.
    /// </summary>
    public bool Match(object? data)
    {
        return data is SolviTra.Avalonia.Infrastructure.Common.ViewModelBase;
    }
}
