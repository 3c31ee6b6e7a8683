/*
 * ProjectInfo holds a training project's settings and its class, image and ROI lists, and stores
 * them as one JSON file. Load empties the private serialized lists, fills this instance from the
 * file, maps the DeepType and OptimizerType strings onto the static enum properties, ensures the
 * "-" class, then hands the lists to ClassesInfoList, ImageInfoList and RoiInfoList and rebuilds
 * their maps before raising ProjectLoaded. Save does nothing while LoadedProjectPath is empty;
 * otherwise it copies the wrappers' contents back into the private lists, writes the file, awaits
 * the label save and raises ProjectSaving before and ProjectSaved after. The enum properties are
 * static, so every instance shares the values set by the last successful Load.
 */
using MathNet.Numerics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Serialization;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Trainer;


namespace SolviTra.Core.DeepManager.Core.Infomation
{
    public class ProjectInfo : NamedEntity, IDisposable
    {
        private List<ClassInfo> _classesInfos = new List<ClassInfo>();
        private List<ImageInfo> _imageInfos = new List<ImageInfo>();

        public string LoadedProjectPath { get; set; } = string.Empty;

        #region Option
        [JsonProperty]
        public string TrainImagePath { get; set; } = @"D:\";
        [JsonProperty]
        public string ValidationImagePath { get; set; } = @"D:\";
        [JsonProperty]
        public string BackupModelPath { get; set; } = @"D:\";

        [JsonProperty]
        public string ModelType { get; set; } = "ResUNet";

        [JsonProperty]
        public string DeepType { get; set; } = "Segmentation";

        /// <summary>
        /// Stays Invalid until a Load succeeds, and is shared by every instance.
        /// </summary>
        public static DeepType EDeepType { get; set; } = SolviTra.Core.NN.Nets.DeepType.Invalid;


        [JsonProperty]
        public string OptimizerType { get; set; } = "AdamW";

        /// <summary>
        /// AdamW until a Load sets it from the OptimizerType string, and is shared by every
        /// instance.
        /// </summary>
        public static OptimizerType EOptimizerType { get; set; } = SolviTra.Core.NN.Nets.OptimizerType.AdamW;

        [JsonProperty]
        public int ImageChannel { get; set; } = 3;

        [JsonProperty]
        public int InputWidth { get; set; } = 224;
        [JsonProperty]
        public int InputHeight { get; set; } = 224;

        /// <summary>
        /// Handed to RoiInfoList.Init when a project loads.
        /// </summary>
        [JsonProperty]
        public int DivideFactor { get; set; } = 3;

        /// <summary>
        /// Written to the file but, having no setter, never read back; it always follows
        /// ClassesInfoList's count.
        /// </summary>
        [JsonProperty]
        public int ClassCount { get => ClassesInfoList.Count; }

        [JsonProperty, DescriptionProperty]
        public DateTime CreateDate { get; set; } = DateTime.Now;

        [JsonProperty, DescriptionProperty]
        public DateTime ModifiedDate { get; set; } = DateTime.Now;

        [JsonProperty, DescriptionProperty]
        public string ModelName { get; set; } = "NewModel";

        public string PreviewImageFileName { get; } = "PreviewImage.png";

        public int LastSelectedClass = 0;

        [JsonProperty]
        private List<ClassInfo> ClassesInfos { get; set; } = new List<ClassInfo>();
        [JsonProperty]
        private List<ImageInfo> ImageInfos { get; set; } = new List<ImageInfo>();
        [JsonProperty]
        private List<RoiInfo> RoiInfos { get; set; } = new List<RoiInfo>();

        public List<ImageInfo> TestImageInfos { get; set; } = new List<ImageInfo>();
        public ClassInfoList ClassesInfoList { get; set; } = new ClassInfoList();
        public ImageInfoList ImageInfoList { get; set; } = new ImageInfoList();
        public RoiInfoList RoiInfoList { get; set; } = new RoiInfoList();
        public Dictionary<string, DataSetDescription> DataSetDescriptionMap { get; set; } = new Dictionary<string, DataSetDescription>();

        public static FeederType TrainKey => FeederType.TrainSet;

        public static FeederType ValidKey => FeederType.ValidSet;

        public static FeederType TestKey => FeederType.TestSet;

        public static FeederType ComTestKey => FeederType.ComTestSet;

        #endregion

        public delegate void ProjectLoadedEventHandler();
        public event ProjectLoadedEventHandler ProjectLoaded;
        public delegate void ProjectSavedEventHandler();
        public event ProjectSavedEventHandler ProjectSaved;
        public delegate void ProjectSavingEventHandler();
        public event ProjectSavingEventHandler ProjectSaving;

        public void InitMap()
        {
            ClassesInfoList.ClassesInfoMapUpdate();
            ImageInfoList.ImageInfoMapUpdate();
        }

        /// <summary>
        /// Callers cannot await this, so ProjectSaved is their only sign that the label save has
        /// finished; the JSON file itself is written before the first await.
        /// </summary>
        public async void Save()
        {
            if (LoadedProjectPath == "")
                return;

            ProjectSaving?.Invoke();
            ClassesInfoList.ClassesInfoMapUpdate();
            ModifiedDate = DateTime.Now;
            // Until Load hands these lists to ClassesInfoList, ImageInfoList and RoiInfoList, the
            // wrappers keep lists of their own (a project started in memory), so the file is
            // written from the wrappers.
            ClassesInfos = ClassesInfoList.ReadOnlyInfos.ToList();
            ImageInfos = ImageInfoList.ReadOnlyInfos.ToList();
            RoiInfos = RoiInfoList.ReadOnlyInfos.ToList();
            string filePath = LoadedProjectPath;
            JsonConvertHelper.Save(filePath, this);
            await ImageInfoList.LabelUpdateSave();

            ProjectSaved?.Invoke();
            return;
        }

        public bool Load(string path)
        {
            // Emptied before the file is read, so entries from an earlier project are not kept in
            // them.
            ClassesInfos.Clear();
            ImageInfos.Clear();
            RoiInfos.Clear();

            // The file's values are loaded into this instance, which every holder of it shares.
            if (JsonConvertHelper.LoadToExistingTarget(path, this))
            {
                // The switch reads the DeepType string just loaded, and any value other than the
                // three listed throws.
                EDeepType = DeepType switch
                {
                    "Segmentation" => SolviTra.Core.NN.Nets.DeepType.Segmentation,
                    "Classification" => SolviTra.Core.NN.Nets.DeepType.Classification,
                    "Detection" => SolviTra.Core.NN.Nets.DeepType.Detection,
                    _ => throw new NotImplementedException()
                };

                // Only "AdamW" and "Adam" are accepted; anything else throws after the file's
                // values are already in this instance, leaving LoadedProjectPath and the wrappers
                // unchanged.
                EOptimizerType = OptimizerType switch
                {
                    "AdamW" => SolviTra.Core.NN.Nets.OptimizerType.AdamW,
                    "Adam" => SolviTra.Core.NN.Nets.OptimizerType.Adam,
                    _ => throw new NotImplementedException()
                };

                // Every deep type needs the "-" class (id -1) at index 0: segmentation's
                // background, and the class of an unclassified image or label. It is inserted
                // first when absent.
                if (!ClassesInfos.Any(info => info.Name == "-"))
                {
                    // A new black "-" class is created only when the file has none; an existing
                    // one keeps its own color and place.
                    var bgInfo = new ClassInfo() { Name = "-", Color = "#000000" };
                    ClassesInfos.Insert(0, bgInfo);
                }

                // The wrappers are initialized only after the "-" check, so the list
                // ClassesInfoList receives always contains that class.
                ClassesInfoList.Init(ImageInfoList, ClassesInfos);
                ImageInfoList.Init(ImageInfos, ClassesInfoList);
                RoiInfoList.Init(RoiInfos, DivideFactor);
                // Set only after the lists are handed over, so a later Save writes back to the
                // file just loaded.
                LoadedProjectPath = path;
                InitMap();

                ProjectLoaded?.Invoke();
                return true;
            }
            // A failed read returns false without touching the wrappers or LoadedProjectPath,
            // though the private lists were already emptied.
            return false;
        }


        #region Dispose 
        private bool disposedValue = false;

        /// <summary>
        /// Releases nothing; it only records disposal, so a second call does no work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// A marker with no members, placed on CreateDate, ModifiedDate and ModelName.
    /// </summary>
    public class DescriptionPropertyAttribute : Attribute
    {
        public DescriptionPropertyAttribute()
        {
        }
    }
}
