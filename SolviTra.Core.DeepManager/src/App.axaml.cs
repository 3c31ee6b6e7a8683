/*
 * Sets up the Avalonia desktop application around one Autofac container that is built in the
 * constructor and kept for the whole run. Initialize runs after the XAML load and uses the
 * container to set up JSON handling, path configs, logging, default localization files and a
 * developer login, in that order. OnFrameworkInitializationCompleted then creates the shell window
 * with its view model taken from the same container. The container is disposed when the desktop
 * lifetime exits, so every single instance registered in BuildContainer lives from start to exit.
 */
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using System.IO;
using SolviTra.Avalonia.Authorization;
using SolviTra.Avalonia.Common.Notification;
using SolviTra.Avalonia.Common.Notification.Services;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Avalonia.Infrastructure.Common.Services;
using SolviTra.Avalonia.Infrastructure.Localization;
using SolviTra.Core.Authorization;
using SolviTra.Core.Authorization.Services;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Home.Controls;
using SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Setting.Controls;
using SolviTra.Core.DeepManager.Pages.Test;
using SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Train;
using SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.DeepManager.Shell.Controls.Views;
using SolviTra.Core.Image;
using SolviTra.Core.Image.OpenCV;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Localization;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Serialization;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Structure;
using SolviTra.Core.Recipe;

namespace SolviTra.Core.DeepManager
{
    public class App
        : Application
    {
        #region 속성
        // Internal for the headless tests (InternalsVisibleTo SolviTra.Tests), which reach the
        // single instances the App joined.
        internal IContainer Container { get; }
        #endregion

        #region 생성자
        public App()
        {
            // Built here rather than in Initialize, so every later step and the window can resolve
            // from a finished container.
            Container = BuildContainer();
        }
        #endregion

        #region 초기화
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);

            // Given the container before any path config or service is resolved in this method.
            JsonConvertHelper.Initialize(Container);

            Container.Resolve<ProjectPathConfig>().Initialize();
            // PathConfig must be initialized here, before its LogPath and LocalizationPath are
            // read below.
            Container.Resolve<PathConfig>().Initialize();

            // Logging starts only once the log path exists; the two extra arguments are passed as
            // null.
            LogHelper.Setup(Container.Resolve<PathConfig>().LogPath, null, null);

            // 언어 파일이 없으면 기본 언어 파일 생성
            var pathConfig = Container.Resolve<PathConfig>();
            // PathConfig.Initialize has just created the folder, so it is the files in it that
            // tell whether the defaults were ever written.
            if (!Directory.Exists(pathConfig.LocalizationPath) || !Directory.EnumerateFiles(pathConfig.LocalizationPath).Any())
            {
                // CreateDirectory does nothing if the folder already exists, so this is safe for
                // the empty-folder case too.
                Directory.CreateDirectory(pathConfig.LocalizationPath);
                var localizationService = Container.Resolve<LocalizationService>();
                // Save is relied on to write files into the folder, so later starts find them and
                // skip this branch.
                localizationService.Save();
            }
            // Runs on every start, after the default files have been ensured; it receives the same
            // single LocalizationService instance.
            LocalizationHelper.Initialize(Container.Resolve<LocalizationService>());

            // 개발자 계정 등록 및 로그인
            var authorizationService = Container.Resolve<IAuthorizationService>();
            // The Contains check keeps the developer account from being added twice; Save persists
            // it so the next start finds it.
            if (!authorizationService.Contains(IAuthorizationService.DeveloperID))
            {
                authorizationService.Add(IAuthorizationService.DeveloperID, IAuthorizationService.DeveloperPassword, new Role());
                authorizationService.Save();
            }
            // Login runs on every start, whether the account was just created or already stored.
            authorizationService.Login(IAuthorizationService.DeveloperID, IAuthorizationService.DeveloperPassword);
            // Because the service is registered as a single instance, this resolves the same
            // object that was just logged in.
            AuthorizationHelper.Initialize(Container.Resolve<IAuthorizationService>());

            // Runs last, so the dialog service gets the container after localization and
            // authorization are in place.
            Container.Resolve<IDialogService>().InitializeContainer(Container);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Only a classic desktop lifetime gets a main window; under any other lifetime no
            // window is set, but the start is still logged.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Resolving ShellViewModel here is its first resolution in the shown code, so it
                // and its single-instance dependencies are created after Initialize has finished.
                desktop.MainWindow = new ShellView
                {
                    DataContext = Container.Resolve<ShellViewModel>()
                };
                // The Startup handler is attached but has an empty body.
                desktop.Startup += Desktop_Startup;
                desktop.Exit += Desktop_Exit;
            }

            LogHelper.Information("Start Application");

            base.OnFrameworkInitializationCompleted();
        }
        #endregion

        #region 이벤트
        private void Desktop_Startup(object? sender, ControlledApplicationLifetimeStartupEventArgs e)
        {
        }

        private void Desktop_Exit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            // Disposing the container also disposes the IDisposable instances it created and owns.
            Container.Dispose();
        }
        #endregion

        #region 컨테이너
        /// <summary>
        /// Each type registered with SingleInstance has one object per container, and the modules
        /// add their own registrations.
        /// </summary>
        private static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();

            builder.RegisterModule<JsonSerializationModule>();
            builder.RegisterType<PathConfig>().SingleInstance();
            builder.RegisterType<AppTerminationService>().As<IAppTerminationService>().SingleInstance();
            builder.RegisterType<CVImageOperationService>().As<IImageOperationService>().SingleInstance();
            builder.RegisterModule<NotificationUIModule>();
            builder.RegisterType<NotificationService>().As<INotificationService>().SingleInstance();
            builder.RegisterType<LocalizationService>().SingleInstance();
            builder.RegisterType<AuthorizationFromJsonService>().As<IAuthorizationService>().SingleInstance();
            builder.RegisterModule<AuthorizationUIModule>();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterModule<DialogUIModule>();
            builder.RegisterType<BackupData>().SingleInstance();
            builder.RegisterModule<RecipeModule>();

            // Shell
            builder.RegisterType<ShellViewModel>().SingleInstance();
            builder.RegisterType<SplashViewModel>().SingleInstance();
            builder.RegisterType<ShellMessenger>().SingleInstance();
            builder.RegisterType<MainWindowViewModel>().SingleInstance();
            builder.RegisterType<HomeViewModel>().SingleInstance();
            builder.RegisterType<TitleBarViewModel>().SingleInstance();
            builder.RegisterType<StatusLeftBarViewModel>().SingleInstance();
            builder.RegisterType<StatusRightBarViewModel>().SingleInstance();

            // Project
            builder.RegisterType<ProjectPathConfig>().SingleInstance();
            builder.RegisterType<ProjectInfo>().SingleInstance();

            // Home
            builder.RegisterType<HomePageViewModel>().SingleInstance();
            // Registered only under its interface, so it must be resolved as
            // IHomeManagerViewModel; the same holds for the other manager view models below.
            builder.RegisterType<HomeManagerViewModel>().As<IHomeManagerViewModel>().SingleInstance();
            builder.RegisterModule<HomeManagerUIModule>();

            // DataSet
            builder.RegisterType<DataSetPageViewModel>().SingleInstance();
            builder.RegisterType<DataSetService>().SingleInstance();
            builder.RegisterType<DataSetManagerViewModel>().As<IDataSetManagerViewModel>().SingleInstance();
            builder.RegisterModule<DataSetManagerUIModule>();

            // Train
            builder.RegisterType<TrainPageViewModel>().SingleInstance();
            builder.RegisterType<TrainingService>().SingleInstance();
            builder.RegisterType<TrainManagerViewModel>().As<ITrainManagerViewModel>().SingleInstance();
            builder.RegisterModule<TrainManagerUIModule>();

            // Test
            builder.RegisterType<TestPageViewModel>().SingleInstance();
            builder.RegisterType<TestingService>().SingleInstance();
            builder.RegisterType<TestManagerViewModel>().As<ITestManagerViewModel>().SingleInstance();
            builder.RegisterModule<TestManagerUIModule>();

            // Setting
            builder.RegisterModule<SettingManagerUIModule>();

            builder.RegisterType<ModelPackService>().SingleInstance();

            // The container is built once, and registrations cannot be added to it afterwards.
            return builder.Build();
        }
        #endregion
    }
}
