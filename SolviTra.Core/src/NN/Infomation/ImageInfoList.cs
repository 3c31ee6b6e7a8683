/*
 * Keeps the project's images keyed by full path. From them it derives per-class label counts, and
 * per-class counts for each train group. ImageInfosMap holds the images. ImageInfoMapUpdate
 * refills the ImageInfos list from that map and rebuilds the static ImageInfoCountMap and
 * ImageGroupMap for the class ids of the linked ClassInfoList, so most changes end with that call
 * followed by an event. ClassInfoList drives ClassSwap and ClassRemove to keep label ids in step
 * with class order. LabelUpdateSave writes a color-coded label image next to each image not yet
 * saved.
 */
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Helpers;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.VisualTree.Shapes;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;

namespace SolviTra.Core.NN.Infomation
{
    public class ImageInfoList
    {
        public delegate void InitializedEventHandler();
        public event InitializedEventHandler? Initialized;
        public delegate void AddedEventHandler(List<ImageInfo> imageInfos, string type);
        public delegate void AddedLabelEventHandler(List<LabelInfo> labelInfos);
        public delegate void RemovingLabelNodeEventHandler(List<LabelNode> labelNodes);
        public delegate void RemovedLabelNodeEventHandler();
        public delegate void RemovedEventHandler(List<ImageInfo> imageInfos);
        public delegate void UpdatedEventHandler(List<ImageInfo> imageInfos, string type);
        public delegate void AiLabelPredictUpdatedEventHandler(List<ImageInfo> imageInfos);
        public delegate void GroupAutoSplittedEventHandler();
        public event AddedEventHandler? Added;
        public event AddedLabelEventHandler? AddedLabel;
        public event RemovingLabelNodeEventHandler? RemovingLabel;
        public event RemovedLabelNodeEventHandler? RemovedLabel;
        public event RemovedEventHandler? Removed;
        public event UpdatedEventHandler? Updated;
        public event AiLabelPredictUpdatedEventHandler? AiLabelPredictUpdated;
        public event GroupAutoSplittedEventHandler? GroupAutoSplitted;
        public IReadOnlyCollection<ImageInfo> ReadOnlyInfos => ImageInfos.AsReadOnly();
        /// <summary>
        /// Counts the map, which holds one entry per path. ImageInfos matches it only after
        /// ImageInfoMapUpdate.
        /// </summary>
        public int Count => ImageInfosMap.Count;
        private List<ImageInfo> ImageInfos { get; set; } = [];
        public Dictionary<string, ImageInfo> ImageInfosMap { get; private set; } = [];
        /// <summary>
        /// These maps are static, so all instances share them. ImageInfoCountMap holds the labels
        /// per class id. ImageGroupMap holds, per class id, the labels in images of each train
        /// group.
        /// </summary>
        public static Dictionary<int, int> ImageInfoCountMap { get; private set; } = [];
        public static Dictionary<int, Dictionary<string, int>> ImageGroupMap { get; private set; } = [];
        /// <summary>
        /// AddLabel and RemoveLabel act on this image.
        /// </summary>
        public ImageInfo SelectedImageInfo { get; set; } = new();


        public delegate void LabelImageSavedEventHandler(string fileName);
        public event LabelImageSavedEventHandler? LabelImageSaved;



        private ClassInfoList ClassInfoList { get; set; } = new();
        public void Clear()
        {
            ImageInfos.Clear();
            ImageInfosMap.Clear();
            // Clearing the map first makes the recount give zero counts for every current class
            // id.
            ImageInfoMapUpdate();
            Initialized?.Invoke();
        }

        public void ImageInfoMapUpdate()
        {
            // Counting runs over ImageInfosMap, so the map is the source for the list and both
            // count maps.
            ImageInfoCountMap.Clear();
            ImageGroupMap.Clear();
            ImageInfos.Clear();
            // Position 0 gets no count entry, so the ids run from 0 to Count - 2. For example,
            // ["-", A, B] gives keys 0 and 1. The ContainsKey checks skip labels with id -1 and
            // labels whose id has no entry.
            for (int i = 1; i < ClassInfoList.Count; i++)
            {
                ImageInfoCountMap.Add(i - 1, 0);
                ImageGroupMap.Add(i - 1, new Dictionary<string, int>
                {
                    {"TrainSet", 0 },
                    {"ValidSet", 0 },
                    {"TestSet", 0 },
                });
            }

            foreach (var imageInfo in ImageInfosMap)
            {
                // The list is refilled in the map's enumeration order, not in the order the images
                // were added.
                ImageInfos.Add(imageInfo.Value);
                foreach (var labelInfo in imageInfo.Value.LabelInfos)
                {
                    if (ImageInfoCountMap.ContainsKey(labelInfo.Class))
                    {
                        ImageInfoCountMap[labelInfo.Class]++;
                    }

                    if (ImageGroupMap.ContainsKey(labelInfo.Class))
                    {
                        // Only the TrainSet, ValidSet and TestSet groups are counted. Any other
                        // TrainGroup value adds nothing.
                        if (ImageGroupMap[labelInfo.Class].ContainsKey(imageInfo.Value.TrainGroup))
                        {
                            ImageGroupMap[labelInfo.Class][imageInfo.Value.TrainGroup]++;
                        }
                    }
                }
            }
        }

        public bool Add(ImageInfo imageInfo, string type)
        {
            // A path already present returns false and raises no event. Each accepted image
            // triggers a full recount.
            if (!ImageInfosMap.ContainsKey(imageInfo.FullPath))
            {
                ImageInfosMap[imageInfo.FullPath] = imageInfo;
                ImageInfoMapUpdate();
                Added?.Invoke([imageInfo], type);
                return true;
            }
            else
                return false;
        }
        public bool Add(List<ImageInfo> imageInfos, string type)
        {
            // Paths present before the call are dropped. A path repeated inside imageInfos is
            // stored once, with the last one winning, but appears twice in the list given to
            // Added.
            var existingImageInfoPaths = new HashSet<string>(ImageInfosMap.Select(info => info.Value.FullPath));
            var toAdd = imageInfos.Where(info => !existingImageInfoPaths.Contains(info.FullPath)).ToList();
            toAdd.ForEach(info => ImageInfosMap[info.FullPath] = info);
            if (toAdd.Any())
            {
                ImageInfoMapUpdate();
                Added?.Invoke(toAdd, type);
                return true;
            }
            else
                return false;
        }

        public bool AddLabel(LabelInfo labelInfo)
        {
            SelectedImageInfo.LabelInfos.Add(labelInfo);
            // The count is bumped directly instead of recounting, and ImageGroupMap is left as is.
            // A Class with no count entry, such as -1, throws KeyNotFoundException after the label
            // has already been added.
            ImageInfoCountMap[labelInfo.Class]++;
            AddedLabel?.Invoke([labelInfo]);
            return true;
        }
        public bool RemoveLabel(List<LabelNode> labelNodes)
        {
            // Fills the static ImageInfo.LabelInfoMap for the selected image. Both loops below
            // look nodes up in that map.
            SelectedImageInfo.LabelInfoMapUpdate();
            foreach (var labelNode in labelNodes)
            {
                if (ImageInfo.LabelInfoMap.ContainsKey(labelNode))
                {
                    // Counts drop before RemovingLabel fires, so handlers see the new counts while
                    // the labels are still in the image.
                    ImageInfoCountMap[ImageInfo.LabelInfoMap[labelNode].Class]--;
                }
            }
            RemovingLabel?.Invoke(labelNodes);
            foreach (var labelNode in labelNodes)
            {
                if (ImageInfo.LabelInfoMap.ContainsKey(labelNode))
                {
                    // Nodes that are not in the map are skipped.
                    SelectedImageInfo.LabelInfos.Remove(ImageInfo.LabelInfoMap[labelNode]);
                    ImageInfo.LabelInfoMap.Remove(labelNode);
                }
            }
            RemovedLabel?.Invoke();
            return true;
        }

        public bool Remove(List<ImageInfo> imageInfos)
        {
            // Unknown paths are ignored, because Dictionary.Remove just returns false.
            imageInfos.ForEach(info => ImageInfosMap.Remove(info.FullPath));
            ImageInfoMapUpdate();
            Removed?.Invoke(imageInfos);
            return true;
        }
        public void RemoveAll(Predicate<ImageInfo> match)
        {
            // The match runs over ImageInfos, which is the list as of the last ImageInfoMapUpdate.
            var removedList = ImageInfos.FindAll(match);
            foreach (var item in removedList)
            {
                ImageInfosMap.Remove(item.FullPath);
            }
            ImageInfoMapUpdate();
            Removed?.Invoke(removedList);
        }

        public bool Update(ImageInfo imageInfo, string type)
        {
            // Throws KeyNotFoundException for a path not in the map. Only LabelInfos and
            // TrainGroup are copied onto the stored instance, and afterwards both share the same
            // LabelInfos list. Updated receives the passed instance.
            ImageInfosMap[imageInfo.FullPath].LabelInfos = imageInfo.LabelInfos;
            ImageInfosMap[imageInfo.FullPath].TrainGroup = imageInfo.TrainGroup;
            ImageInfoMapUpdate();
            Updated?.Invoke([imageInfo], type);
            return true;
        }
        public bool AiLabelUpdate(ImageInfo imageInfo)
        {
            // Predictions don't affect any count, so no recount is needed.
            ImageInfosMap[imageInfo.FullPath].AiLabelPredict = imageInfo.AiLabelPredict;
            AiLabelPredictUpdated?.Invoke([imageInfo]);
            return true;
        }
        public bool Update(List<ImageInfo> imageInfos, string type)
        {
            imageInfos.ForEach(info =>
            {
                ImageInfosMap[info.FullPath].LabelInfos = info.LabelInfos;
                ImageInfosMap[info.FullPath].TrainGroup = info.TrainGroup;
            });
            ImageInfoMapUpdate();
            Updated?.Invoke(imageInfos, type);
            return true;
        }
        public IEnumerable<ImageInfo> Where(Func<ImageInfo, bool> predicate)
        {
            // Evaluated lazily over the live list. ImageInfoMapUpdate clears and refills that
            // list, so changing images while a result is being enumerated throws
            // InvalidOperationException.
            return ImageInfos.Where(predicate);
        }
        public void ForEach(Action<ImageInfo> action)
        {
            ImageInfos.ForEach(action);
        }
        public ImageInfo Find(Predicate<ImageInfo> match)
        {
            return ImageInfos.Find(match);
        }
        public void Init(List<ImageInfo> imageInfos, ClassInfoList classInfoList)
        {
            ImageInfosMap.Clear();
            // When a path repeats, the last image is kept.
            imageInfos.ForEach(info => ImageInfosMap[info.FullPath] = info);
            // The caller's list becomes ImageInfos, and the update below clears and refills it
            // from the map. The caller's list therefore ends up with one entry per path.
            ImageInfos = imageInfos;
            ClassInfoList = classInfoList;

            ImageInfoMapUpdate();
            Initialized?.Invoke();
        }
        public void Init(ClassInfoList classInfoList)
        {
            ImageInfosMap.Clear();
            // Re-keys the current images and recounts them against the given class list.
            // ClassInfoList.Add calls this after appending a class.
            ImageInfos.ForEach(info => ImageInfosMap[info.FullPath] = info);
            ClassInfoList = classInfoList;

            ImageInfoMapUpdate();
            Initialized?.Invoke();
        }
        public void GroupAutoSplit()
        {
            // Only raises the event; the actual splitting is left to its handlers.
            GroupAutoSplitted?.Invoke();
        }
        // LIstClassItems MoveUp,Down시
        public void ClassSwap(int classA, int classB)
        {
            // Exchanges two ids in every label of every image without recounting, so callers
            // follow with ImageInfoMapUpdate. Example: ClassSwap(1, 2) turns 1 into 2 and 2 into 1
            // and leaves 0 alone. Equal arguments change nothing.
            ImageInfos.ForEach(info =>
            {
                info.LabelInfos.ForEach(labelInfo =>
                {
                    if (labelInfo.Class == classA)
                    {
                        labelInfo.Class = classB;
                    }
                    else if (labelInfo.Class == classB)
                    {
                        labelInfo.Class = classA;
                    }
                });
            }
           );
        }
        // When a class is removed from the class list
        public void ClassRemove(int classId)
        {
            // Example with classId 1: labels with 1 become -1, 2 becomes 1 and 3 becomes 2, while
            // 0 and -1 stay.
            ImageInfos.ForEach(info => info.LabelInfos.ForEach(labelInfo =>
            {
                if (labelInfo.Class == classId) labelInfo.Class = -1;
                else if (labelInfo.Class > classId) labelInfo.Class--;
            }));
        }
        public async Task LabelUpdateSave()
        {
            List<Task> tasks = [];
            foreach (var imageInfo in ImageInfos)
            {
                // LabelUpdated marks an image whose label image is already saved, so only the
                // others are drawn.
                if (imageInfo.LabelUpdated) continue;
                // Each image gets its own thread-pool task, so LabelImageSaved is raised off the
                // caller's thread. An exception in any task surfaces from WhenAll.
                tasks.Add(Task.Run(() => LabelSave(imageInfo)));
            }
            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks);
            }
        }
        private void LabelSave(ImageInfo imageInfo)
        {
            string filePath = imageInfo.FullPath;
            // A missing image file returns before LabelUpdated is set, so the image is tried again
            // on the next save.
            if (!File.Exists(filePath)) return;
            Mat srcMat = new(filePath, ImreadModes.Color);
            Mat labelMat = MatHelper.Zero(srcMat);
            // Labels are drawn in LabelInfos order, so where two overlap the later one overwrites
            // the earlier.
            foreach (var labelInfo in imageInfo.LabelInfos)
            {
                // Labels with id -1 are not drawn.
                if (labelInfo.Class == -1) continue;
                var label = labelInfo.LabelNode;
                var labelShape = labelInfo.LabelNode.Shape;
                var labelBound = labelInfo.LabelNode.GlobalBound;
                if (double.IsInfinity(labelBound.Width) || double.IsInfinity(labelBound.Height))
                {
                    continue;
                }
                // Reads the static class lookup. An id without a color there throws
                // KeyNotFoundException and fails this image's task.
                var classColor = ClassInfoList.i2Color[labelInfo.Class];
                // OpenCV keeps color images in BGR order, which is why blue comes first.
                MCvScalar color = new(classColor.B, classColor.G, classColor.R);
                // Polygon, Rect Label 을 Draw
                if (labelShape is PolygonShape || labelShape is RectShape)
                {
                    // Points are rounded to whole pixels before FillPoly fills the outline.
                    var vector2Ds = label.GlobalShape.ReadOnlyPoints.ToList();
                    VectorOfPoint vectorOfPoint = new(vector2Ds
                            .Select(p => MathHelper.RountPoint(p.X, p.Y)).ToArray());
                    CvInvoke.FillPoly(labelMat, vectorOfPoint, color);
                }
                // Ellipse Label을 Draw
                else if (labelShape is EllipseShape ellipse)
                {
                    // RotatedRect takes its point as the centre, so the label's global position
                    // becomes the ellipse centre, turned by the global angle. A thickness of -1
                    // fills the ellipse.
                    var point = MathHelper.RountPoint(label.GlobalPositionX, label.GlobalPositionY);
                    var size = MathHelper.RoundSize(label.Bound.Width - 1, label.Bound.Height - 1);
                    CvInvoke.Ellipse(labelMat,
                        new RotatedRect(point, size,
                        (float)label.GlobalRotationDegree),
                        color,
                        -1);
                }
            }
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            var directory = Path.GetDirectoryName(filePath);
            // For "scan.png" this writes "scan.label.png" in the same folder.
            string labelFileName = Path.Combine(directory ?? string.Empty, $"{fileNameWithoutExtension}.label.png");
            labelMat.Save(labelFileName);
            // Set only after Save returns.
            imageInfo.LabelUpdated = true;

            LabelImageSaved?.Invoke(labelFileName);
        }

    }
}
