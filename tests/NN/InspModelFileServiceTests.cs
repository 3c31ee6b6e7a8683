/*
 * Walks the model-folder service through creating, finding, moving, renaming and deleting folders
 * and models, checking both the node tree and the real paths under a temp root. A second test
 * checks that names the service refuses leave the disk untouched.
 */
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Structure;
using Xunit;

namespace SolviTra.Tests.NN;

public class InspModelFileServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with its own empty directory,
    /// and Dispose removes it with whatever the test left behind.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("solvitra-models-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ModelTree_NewModelAndFolder_Move_Rename_Delete_Find()
    {
        // The service's model root is the temp directory, so its root node starts with no child
        // folders.
        var service = new InspModelFileService(new ProjectInfo(), new ConfigSet(new ProjectPathConfig { Model = _root }));
        Assert.Empty(service.RootNode.ReadOnlyChildDirNodes);

        Assert.True(service.NewDirectory(service.RootNode, "Line1"));
        // A second folder with the same name under the same parent is refused with false, not an
        // exception.
        Assert.False(service.NewDirectory(service.RootNode, "Line1"));
        var line1 = Assert.Single(service.RootNode.ReadOnlyChildDirNodes);
        Assert.Equal("Line1", line1.Name);
        Assert.False(line1.HasInspModel);

        Assert.True(service.NewInspModel(line1, new ProjectInfo { ModelName = "M1" }));
        // Each change rebuilds the tree, so nodes are taken from it again.
        line1 = service.RootNode.ReadOnlyChildDirNodes.Single();
        // A repeated model name in the same folder is refused in the same way.
        Assert.False(service.NewInspModel(line1, new ProjectInfo { ModelName = "M1" }));
        var model = service.Find("M1")!;
        Assert.True(model.HasInspModel);
        Assert.Equal(Path.Combine(_root, "Line1", "M1"), model.FullPath);
        // M1 sits two levels below the root path, inside Line1, and reports depth 2.
        Assert.Equal(2, model.DepthLevel);

        // The move also happens on disk, and it leaves Line1 in the tree with no children.
        Assert.True(service.Move(model, service.RootNode));
        Assert.Equal(Path.Combine(_root, "M1"), service.Find("M1")!.FullPath);
        Assert.Empty(service.RootNode.ReadOnlyChildDirNodes.Single(x => x.Name == "Line1").ReadOnlyChildDirNodes);

        // After the rename, the old name no longer resolves and the new one is seen as a child of
        // the root.
        Assert.True(service.ChangeName(service.Find("M1")!, "M2"));
        Assert.Null(service.Find("M1"));
        Assert.Equal(Path.Combine(_root, "M2"), service.Find("M2")!.FullPath);
        Assert.True(service.ContainsDirectory(service.RootNode, "M2"));

        Assert.True(service.Delete(service.Find("M2")!));
        Assert.Null(service.Find("M2"));
        Assert.False(Directory.Exists(Path.Combine(_root, "M2")));
        // The root node itself cannot be deleted.
        Assert.False(service.Delete(service.RootNode));
    }

    [Fact]
    public void NewDirectory_TakesNoEmptyName_NorOneWithASeparator()
    {
        var service = new InspModelFileService(new ProjectInfo(), new ConfigSet(new ProjectPathConfig { Model = _root }));
        // An empty name and a name that holds a path separator are both refused, and neither
        // creates a folder.
        Assert.False(service.NewDirectory(service.RootNode, ""));
        Assert.False(service.NewDirectory(service.RootNode, "Line1/M1"));
        Assert.Empty(Directory.GetDirectories(_root));
    }
}
