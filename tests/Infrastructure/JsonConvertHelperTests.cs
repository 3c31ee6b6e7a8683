/*
 * Checks JSON saving and loading through JsonConvertHelper: a node tree with its shapes and parent
 * links round-trips, objects passed as dependencies are linked rather than written, a missing file
 * loads nothing, and after Initialize a type the container registers as a single instance is
 * filled in place. Also saves and reloads a LocalizationService language file.
 */
using Autofac;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Localization;
using SolviTra.Core.Infrastructure.Serialization;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Shapes;
using SolviTra.Tests.VisualTree;
using Xunit;

namespace SolviTra.Tests.Infrastructure;

public class JsonConvertHelperTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own directory, removed with its
    /// files by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SaveAndLoad_RoundTripsNodeTreeWithShapes()
    {
        var root = new TestNode { Name = "root", Position = new Vector2d(10, 20), Rotation = 0.5, Shape = new RectShape(4, 2) };
        var polygon = new PolygonShape();
        // SetPoints hands back the polygon's centre, used below as the child's position.
        polygon.SetPoints([new(0, 0), new(6, 0), new(3, 4)], out var center);
        var child = new TestNode { Name = "child", Position = center, Shape = polygon };
        root.Add(child);
        var path = Path.Combine(_dir, "tree.json");

        JsonConvertHelper.Save(path, root);
        var loaded = JsonConvertHelper.Load<TestNode>(path);

        Assert.Equal((root.Guid, "root", root.Position, 0.5), (loaded.Guid, loaded.Name, loaded.Position, loaded.Rotation));
        Assert.True(root.Shape.IsSameShape(loaded.Shape));
        var loadedChild = Assert.IsType<TestNode>(Assert.Single(loaded.Childs));
        Assert.Same(loaded, loadedChild.Parent);
        Assert.True(loadedChild.Shape.IsSameShape(child.Shape));
        Assert.True(child.GlobalShape.SamePolygon(loadedChild.GlobalShape, 1e-9));
        Assert.DoesNotContain(nameof(root.GlobalTransform), File.ReadAllText(path));
    }

    [Fact]
    public void Dependencies_StayOutsideReferences()
    {
        var root = new TestNode { Name = "root" };
        var child = new TestNode { Name = "child", Position = new Vector2d(1, 2) };
        root.Add(child);

        // DeepCopy puts the copy under the same parent with a new Guid, so root now has two
        // children.
        var copy = child.DeepCopy();
        Assert.Same(root, copy.Parent);
        Assert.Equal(2, root.Childs.Count);
        Assert.NotEqual(child.Guid, copy.Guid);
        Assert.Equal(child.Position, copy.Position);

        var path = Path.Combine(_dir, "child.json");
        // root is passed as a dependency; loading with the same root links the target to it
        // instead of making a new parent.
        JsonConvertHelper.Save(path, child, root);
        var target = new TestNode();
        Assert.True(JsonConvertHelper.LoadToExistingTarget(path, target, root));
        Assert.Same(root, target.Parent);
        Assert.Equal(("child", child.Guid), (target.Name, target.Guid));
    }

    [Fact]
    public void MissingFile_LoadsNothing()
    {
        var path = Path.Combine(_dir, "missing.json");
        var target = new TestNode { Name = "kept" };

        Assert.Null(JsonConvertHelper.Load<TestNode>(path));
        Assert.False(JsonConvertHelper.LoadToExistingTarget(path, target));
        // The failed load leaves the target's values as they were.
        Assert.Equal("kept", target.Name);
    }

    [Fact]
    public void Initialized_RegisteredSingleInstanceIsFilledInPlace()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<JsonSerializationModule>();
        builder.RegisterType<PathConfig>().SingleInstance();
        var container = builder.Build();
        JsonConvertHelper.Initialize(container);
        var path = Path.Combine(_dir, "path.json");
        JsonConvertHelper.Save(path, new PathConfig { LogPath = "logs" });

        var loaded = JsonConvertHelper.Load<PathConfig>(path);

        // Load hands back the container's single instance, filled from the file, not a new object.
        Assert.Same(container.Resolve<PathConfig>(), loaded);
        Assert.Equal("logs", loaded.LogPath);
    }

    [Fact]
    public void LocalizationService_SavesAndLoadsLanguageFile()
    {
        var pathConfig = new PathConfig { LocalizationPath = _dir };
        var service = new LocalizationService(pathConfig);
        // No language file exists yet in the empty directory.
        Assert.False(service.Load());
        service.LocalizationMap.Add(LocalizationMap.Language.Korean, "hello world", "안녕");

        Assert.True(service.Save());
        var loaded = new LocalizationService(pathConfig) { Language = LocalizationMap.Language.Korean };

        Assert.True(loaded.Load());
        // The entry added as "hello world" is found though the key's case differs; a key with no
        // entry comes back as itself.
        Assert.Equal("안녕", loaded["Hello World"]);
        Assert.Equal("other", loaded["other"]);
    }
}
