/*
 * Mirrors the folder tree under the configured model path as DirNode objects and makes changes to
 * it on disk. Generate rebuilds a node's children from its subfolders: a subfolder holding the
 * model file becomes a leaf whose Description is filled from that JSON file, and any other
 * subfolder is scanned recursively. InspModelFileService builds the tree from the root when it is
 * constructed and checks names and duplicates against it. Every change runs through Apply, which
 * rebuilds the whole tree from disk after the change succeeds. Description keys come from the
 * ProjectInfo properties marked with DescriptionPropertyAttribute, gathered once in the
 * constructor.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Core.Structure;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Serialization;
using SolviTra.Core.NN.Structure;
using SolviTra.Core.TorchSharp;

namespace SolviTra.Core.NN.Services
{
    /// <summary>
    /// One folder in the model tree; a model folder keeps its project values in Description and is
    /// not scanned any further.
    /// </summary>
    public class DirNode:TreeNode
    {
        /// <summary>
        /// 0 for a node never added to a parent; Add sets a child to its parent's level plus one,
        /// so the root's children are at 1 and theirs at 2.
        /// </summary>
        public int DepthLevel { get; private set; }
        public override string TreeNodeName { get; } = string.Empty;
        private List<DirNode> ChildDirNodes { get; } = new List<DirNode>();
        public System.Collections.ObjectModel.ReadOnlyCollection<DirNode> ReadOnlyChildDirNodes => ChildDirNodes.AsReadOnly();
        public string FullPath { get; set; } = string.Empty;

        public string Name
        {
            get
            {
                // Model folders take their name from the ModelName in their model file.
                if (HasInspModel == true)
                {
                    return (string) Description[nameof(ProjectInfo.ModelName)];
                }
                else
                {
                    // Other folders are named by the last segment of FullPath.
                    DirectoryInfo info = new DirectoryInfo(FullPath);
                    return info.Name;
                }
            }
        }
        /// <summary>
        /// Values read from the model file, keyed by property name; only GenerateDescription fills
        /// it.
        /// </summary>
        public Dictionary<string, object> Description { get; } = new Dictionary<string, object>();
        public bool HasInspModel { get; set; } = false;
        /// <summary>
        /// Only DirNode children are kept; any other TreeNode is ignored without error.
        /// </summary>
        public override void Add(TreeNode child)
        {
            if (child is DirNode dirNode)
            {
                dirNode.DepthLevel = DepthLevel + 1;
                ChildDirNodes.Add(dirNode);
            }
        }

        public override void Remove(TreeNode child)
        {
            if (child is DirNode dirNode)
                ChildDirNodes.Remove(dirNode);
        }

        /// <summary>
        /// Rebuilds the subtree from disk, dropping existing children first so a repeated call does
        /// not duplicate them; a missing folder is created, so a fresh model root starts out empty.
        /// </summary>
        public void Generate(List<PropertyInfo> properties)
        {
            ProjectInfo defaultInfo = new ProjectInfo();
            

            foreach (var item in ChildDirNodes.ToList())
                Remove(item);

            if (Directory.Exists(FullPath) == false)
                Directory.CreateDirectory(FullPath);
            
            var childDirs = Directory.GetDirectories(FullPath);

            foreach (var item in childDirs)
            {
                DirNode node = new DirNode()
                {
                    FullPath = item,
                };
                Add(node);

                // The model file name is used as the search pattern, and only the subfolder's own
                // top level is checked.
                var files = Directory.GetFiles(item, defaultInfo.ModelName, SearchOption.TopDirectoryOnly);

                // Without a model file the subfolder is a plain folder and its own subfolders are
                // scanned; with one it becomes a leaf and nothing below it is read.
                if (files.Length == 0)
                    node.Generate(properties);
                else
                    node.GenerateDescription(properties);
            }
        }

        public void GenerateDescription(List<PropertyInfo> properties)
        {
            HasInspModel = true;
            ProjectInfo defaultInfo = new ProjectInfo();
            var path = Path.Combine(FullPath, defaultInfo.ModelName);
            // Invalid JSON throws here, and the exception is not caught, so it propagates out of
            // the whole Generate call.
            var json = JObject.Parse(File.ReadAllText(path));
            foreach (var prop in properties)
            {
                // A key missing from the JSON stores null instead of throwing, because of the
                // null-conditional access.
                Description[prop.Name] = json[prop.Name]?.ToObject(prop.PropertyType);
            }
        }

        /// <summary>
        /// Returns an empty Mat when the folder has no preview image.
        /// </summary>
        internal Mat LoadPreviewImage()
        {
            var path = Path.Combine(FullPath, new ProjectInfo().PreviewImageFileName);
            // An existing image is read as a 3-channel color image.
            return File.Exists(path) ? new Mat(path, ImreadModes.Color) : new Mat();
        }
    }
    
    public class InspModelFileService : IInspModelFileService
    {
        private ConfigSet ConfigSet { get; }
        private ProjectInfo DefaultInspModel { get; }
        
        private List<PropertyInfo> InspModelProperties { get; }
        public DirNode RootNode { get; }

        public InspModelFileService(ProjectInfo defaultInspModel, ConfigSet configSet)
        {
            DefaultInspModel = defaultInspModel;
            ConfigSet = configSet;
            InspModelProperties = new List<PropertyInfo>();
            // Reads the public properties of the runtime type of the given model and keeps those
            // with DescriptionPropertyAttribute; this list decides which JSON keys go into each
            // model node's Description.
            PropertyInfo[] props = DefaultInspModel.GetType().GetProperties();
            foreach (PropertyInfo prop in props)
            {
                DescriptionPropertyAttribute attribute =
                    prop.GetCustomAttribute<DescriptionPropertyAttribute>();
                if (attribute != null)
                    InspModelProperties.Add(prop);
            }

            RootNode = new DirNode();
            // Without a ConfigSet the root keeps an empty path and no children, and Refresh does
            // nothing.
            if (ConfigSet != null)
            {
                RootNode.FullPath = ConfigSet.Path.Model;
                RootNode.Generate(InspModelProperties);
            }
        }

        public void Refresh()
        {
            if (ConfigSet == null || RootNode == null)
                return;

            // The path is read again from ConfigSet, so a changed model path takes effect here;
            // every node object below the root is replaced.
            RootNode.FullPath = ConfigSet.Path.Model;
            RootNode.Generate(InspModelProperties);
        }

        public bool IsValidName(string inspModelName)
        {
            // An empty name, or one holding a path separator or another character a file name
            // may not hold, is invalid.
            if (string.IsNullOrWhiteSpace(inspModelName) || inspModelName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;

            try
            {
                // Exceptions thrown by GetFileName are treated as invalid too.
                Path.GetFileName(inspModelName); 
            }
            catch(Exception ex)
            {
                LogHelper.Error($"잘못된 모델 이름: {inspModelName}.\n{ex}");
                return false;
            }
            
            return true;
        }

        public bool Contains(DirNode parentNode, string inspModelName)
        {
           return ContainsDirectory(parentNode, inspModelName);
        }

        /// <summary>
        /// Compares the trimmed name with each direct child's Name, which for a model folder is the
        /// ModelName in its file rather than the folder name; the match is case-sensitive, and a
        /// null name throws on Trim.
        /// </summary>
        public bool ContainsDirectory(DirNode parentNode, string dirName)
        {
            dirName = dirName.Trim();
            var childs = parentNode.ReadOnlyChildDirNodes.Where(x => x.Name == dirName);
            return childs.Count() > 0;
        }

        /// <summary>
        /// Model folders hold their project as JSON in a file named after the default model name,
        /// the file that DirNode looks for.
        /// </summary>
        private static string ModelFileName => new ProjectInfo().ModelName;

        /// <summary>
        /// Depth-first pre-order over all descendants, without the start node: a root with children
        /// A (holding A1) and B yields A, A1, B.
        /// </summary>
        private static IEnumerable<DirNode> Walk(DirNode node)
            => node.ReadOnlyChildDirNodes.SelectMany(child => Walk(child).Prepend(child));

        /// <summary>
        /// Searches the root and every descendant for the node that lists this one as a child; the
        /// root itself, or a node not in the current tree, gives null.
        /// </summary>
        private DirNode? ParentOf(DirNode node)
            => Walk(RootNode).Prepend(RootNode).FirstOrDefault(x => x.ReadOnlyChildDirNodes.Contains(node));

        public DirNode? Find(string inspModelName)
        {
            // Only model folders match, and when two parents hold the same name the first in walk
            // order is returned.
            return Walk(RootNode).FirstOrDefault(x => x.HasInspModel && x.Name == inspModelName);
        }

        /// <summary>
        /// Each change below is made on disk, after which the tree is rebuilt, so nodes taken
        /// from it before are stale. A name already used under the same parent, or a failing
        /// file operation, gives false.
        /// </summary>
        public bool NewInspModel(DirNode parentNode, ProjectInfo newInspModel)
        {
            if (!IsValidName(newInspModel.ModelName) || Contains(parentNode, newInspModel.ModelName))
                return false;

            // The folder is named after ModelName and the project is saved into it as the model
            // file, so the next rebuild reads it as a model folder.
            return Apply(() =>
            {
                var dir = Path.Combine(parentNode.FullPath, newInspModel.ModelName);
                Directory.CreateDirectory(dir);
                JsonConvertHelper.Save(Path.Combine(dir, ModelFileName), newInspModel);
            });
        }

        public bool NewDirectory(DirNode parentNode, string dirName)
        {
            if (!IsValidName(dirName) || ContainsDirectory(parentNode, dirName))
                return false;

            // The folder name is trimmed, matching the trimmed name that ContainsDirectory
            // checked.
            return Apply(() => Directory.CreateDirectory(Path.Combine(parentNode.FullPath, dirName.Trim())));
        }

        public bool OverwriteInspModel(ProjectInfo newInspModel)
        {
            // The target folder is chosen by ModelName alone, so the first match from Find is the
            // one overwritten.
            var node = Find(newInspModel.ModelName);
            if (node == null)
                return false;

            return Apply(() => JsonConvertHelper.Save(Path.Combine(node.FullPath, ModelFileName), newInspModel));
        }

        public bool Move(DirNode node, DirNode newParent)
        {
            // The root cannot be moved, since it has no parent; the duplicate check compares the
            // node's Name, while the moved folder keeps its own folder name from FullPath.
            if (ParentOf(node) == null || Contains(newParent, node.Name))
                return false;

            return Apply(() => Directory.Move(node.FullPath, Path.Combine(newParent.FullPath, Path.GetFileName(node.FullPath))));
        }

        /// <summary>
        /// Renames the folder; for a model folder the ModelName in its model file changes too.
        /// </summary>
        public bool ChangeName(DirNode node, string newName)
        {
            var parent = ParentOf(node);
            if (parent == null || !IsValidName(newName) || Contains(parent, newName))
                return false;

            return Apply(() =>
            {
                // For a model folder the stored ModelName has to change too, because Name is read
                // from it on the next rebuild; the file is rewritten before the folder is moved.
                if (node.HasInspModel)
                {
                    var path = Path.Combine(node.FullPath, ModelFileName);
                    var json = JObject.Parse(File.ReadAllText(path));
                    json[nameof(ProjectInfo.ModelName)] = newName;
                    File.WriteAllText(path, json.ToString());
                }
                Directory.Move(node.FullPath, Path.Combine(parent.FullPath, newName.Trim()));
            });
        }

        public bool Delete(DirNode node)
        {
            if (ParentOf(node) == null)
                return false;

            // Deletes the folder with everything in it, including any nested model folders.
            return Apply(() => Directory.Delete(node.FullPath, true));
        }

        /// <summary>
        /// On any exception the error is logged and false is returned without rebuilding the tree;
        /// Refresh is called only after the change succeeds.
        /// </summary>
        private bool Apply(Action change)
        {
            try
            {
                change();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"모델 파일 작업 실패.\n{ex}");
                return false;
            }

            Refresh();
            return true;
        }
    }
}
