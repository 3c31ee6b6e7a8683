/*
 * Maps each data set view model type to the view type that displays it, writing the pairs into a
 * dictionary the caller owns. Register is static and only mutates the map it is given, so it can
 * be called on a shared map alongside other modules' registrations.
 */
using System;
using System.Collections.Generic;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.DataSet.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Pages.DataSet.Dialogs.Views;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls;

public class DataSetManagerUIViewLocator
{
    public static void Register(Dictionary<Type, Type> viewModelViewMap)
    {
        // Indexer assignment, unlike Add, never throws on a duplicate key: if another module
        // already mapped one of these view model types, this call overwrites that entry, so the
        // last registration wins.
        viewModelViewMap[typeof(DataSetManagerViewModel)] = typeof(DataSetManagerView);

        viewModelViewMap[typeof(DataSetClassesViewModel)] = typeof(DataSetClassesView);

        viewModelViewMap[typeof(DataSetImageListViewModel)] = typeof(DataSetImageListView);

        viewModelViewMap[typeof(DataSetImageTopBarViewModel)] = typeof(DataSetImageTopBarView);

        viewModelViewMap[typeof(DataSetImageViewModel)] = typeof(DataSetImageView);

        viewModelViewMap[typeof(DataSetLabelInfomationViewModel)] = typeof(DataSetLabelInfomationView);

        viewModelViewMap[typeof(DataSetGroupViewModel)] = typeof(DataSetGroupsView);

        viewModelViewMap[typeof(OpenDataDialogViewModel)] = typeof(OpenDataDialogView);
    }
}
