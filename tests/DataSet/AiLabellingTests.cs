using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Nets.Modules.Optimizer;
using SolviTra.Core.NN.Services;
using Xunit;
using static SolviTra.Tests.App.AppHarness;
using static SolviTra.Tests.DataSet.DataSetPage;
using static TorchSharp.torch;

namespace SolviTra.Tests.DataSet;

/// <summary>Issue 9, J25: AI labelling with a model package.</summary>
public class AiLabellingTests
{
    /// <summary>
    /// The package holds the project's net with a head that answers class A for any image, so
    /// training loss is zero from the first step: the trainer reports every image it trains,
    /// validates and tests (in the groups the user gave them), and each shows its class in the
    /// AI label column.
    /// </summary>
    [AvaloniaFact]
    public void AiLabellingWithAPackage_ShowsTheLabelsOfTheTrainValidAndTestImages_NextClickPauses()
    {
        var page = Open(DeepType.Classification, count: 3, classes: [0, 0, 0],
            edit: project => { project["ImageChannel"] = 1; project["InputWidth"] = 64; project["InputHeight"] = 64; });
        foreach (var (name, key) in new[] { ("a.png", Key.T), ("b.png", Key.V), ("c.png", Key.E) })
        {
            page.Select(name);
            page.KeyOnList(key, RawInputModifiers.Control);
        }
        var net = new MobileNetV1("MobileNetV1", 64, 64, 1, page.Project.ClassCount);
        using (no_grad())
        {
            foreach (var (name, parameter) in net.named_parameters().Where(p => p.name.StartsWith("_fc")))
                parameter.zero_();
            net.named_parameters().Single(p => p.name == "_fc.bias").parameter[0] = 1000;
        }
        var package = Path.Combine(Dir, "model.pt");
        new ModelPackService(page.Project).PackSave(net, new AdamWOptimizer(net.parameters()), package);

        var service = Resolve<DataSetService>();
        Picks.Enqueue([package]);
        Click(Button<MediumIconButton>("AI Labeling"));
        WaitFor(() => page.List.DataSetListViewModels.All(r => r.AILabels == "A"), 120000);
        Assert.Equal(DataSetService.BackModelState.Running, service.CurrentBackModelState);

        Picks.Enqueue([package]);
        Click(Button<MediumIconButton>("AI Labeling"));
        WaitFor(() => service.CurrentBackModelState == DataSetService.BackModelState.Paused);
    }
}
