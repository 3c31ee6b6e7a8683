/*
 * Loads image and label files, listed by the project's image infos, into per-tensor queues on a
 * background task and hands them out as minibatches. Setup builds a descriptor map keyed by tensor
 * name, then a sample index sequence from the label set, then per-class weights. Run starts the
 * loading task, which refills the queues up to BufferSize under a lock on Buffer. NextMinibatch
 * takes one item from every queue per sample under the same lock. Stop halts loading and clears
 * the queues, so Setup must run again before more is fed. Feedables selects which sample indices
 * are loaded at all.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using System.Drawing;

namespace SolviTra.Core.NN.Trainer
{
    public class Feeder : IFeeder, IDisposable
    {
        /// <summary>
        /// Keyed by TensorName and rebuilt by CheckDescriptors on each Setup; its keys are also the
        /// keys of Buffer and of every minibatch.
        /// </summary>
        public Dictionary<string, DataSetDescription> DataSetDescriptionMap { get; private set; } = new Dictionary<string, DataSetDescription>();
        /// <summary>
        /// Sample indices 0..n-1, shuffled when RandomBatchMode is set; each value indexes
        /// FileInfos, ImageInfos and Feedables.
        /// </summary>
        private IList<int> BatchSequence { get; set; } = new List<int>();
        /// <summary>
        /// One flag per sample index, not per sequence position; the loading loop skips samples
        /// whose flag is false.
        /// </summary>
        private IList<bool> Feedables { get; set; } = new List<bool>();
        public FeederType FeederType { get; set; } = FeederType.Invalid;

        /// <summary>
        /// Position in BatchSequence of the next sample to load; it wraps to 0 with a reshuffle at
        /// the end of the sequence.
        /// </summary>
        private int BatchIndex { get; set; } = 0; // BatchSequence 인덱싱용
        public bool RandomBatchMode { get; set; } = true;
        public bool TestModeFinished { get; set; } = false;
        public int RandomSeed { get; set; } = 0;
        /// <summary>
        /// Samples handed out by NextMinibatch since ResetBufferIndex.
        /// </summary>
        public int AccumulatedCount { get; private set; } = 0;
        private int TestCount { get; set; } = 0; // Test samples read since ResetBufferIndex
        /// <summary>
        /// A value of zero or less is replaced in GenerateBatchSequence by at most 10.
        /// </summary>
        private int BufferSize { get; set; } = 0; // Batch를 여러개 만들어놓음 == Feeding 속도가 빨라짐


        /// <summary>
        /// The loading loop adds a sample's items to the queues within one locked pass, and
        /// NextMinibatch takes one item from every queue per sample. The dictionary is also the
        /// lock object shared by the loop, NextMinibatch, Stop and ResetBufferIndex.
        /// </summary>
        public IDictionary<string, Queue<IData>> Buffer { get; set; } = new Dictionary<string, Queue<IData>>();

        private bool IsRunLoadingTask { get; set; } = true;
        private bool IsDisposeLoadingTask { get; set; } = false;
        /// <summary>
        /// Per-class weights, set by GenerateClassBallance during Setup.
        /// </summary>
        public List<float> ClassBallance { get; set; } = new List<float>();


        public Feeder(ProjectInfo projectInfo, FeederType feederType)
        {
            this.ProjectInfo = projectInfo;
            this.FeederType = feederType;
        }

        public ProjectInfo ProjectInfo { get; set; }

        public IAugmentable Augmentable { get; set; }

        /// <summary>
        /// Counts the samples in the sequence; it is not a minibatch size.
        /// </summary>
        public int BatchSize => BatchSequence.Count;
        /// <summary>
        /// True only after a Setup that built a non-empty sequence, with no Stop since.
        /// </summary>
        public bool IsReady => this.IsRunLoadingTask && this.BatchSize > 0;
        public Task LoadingTask { get; set; }

        /// <summary>
        /// Stop runs first, so the loading loop is idle and the queues are empty while the
        /// descriptors, sequence and queues are rebuilt. If the sequence cannot be built, loading
        /// stays stopped.
        /// </summary>
        public void Setup(IEnumerable<DataSetDescription> dataSetDescriptions, int bufferSize, bool randomBatchMode = true, bool classBallanceMode = true)
        {
            this.Stop();
            CheckDescriptors(dataSetDescriptions);
            this.BufferSize = bufferSize;
            this.RandomBatchMode = randomBatchMode;

            if (!GenerateBatchSequence())
                return;

            GenerateClassBallance(classBallanceMode);

            this.IsRunLoadingTask = true;

        }

        /// <summary>
        /// Clearing the dictionary itself, not only its queues, leaves the loading loop idle until
        /// GenerateBatchSequence creates the queues again.
        /// </summary>
        public void Stop()
        {
          
            this.IsRunLoadingTask = false;

            ResetBufferIndex();

            lock (Buffer)
            {
                Buffer.Clear();
            }
        }

        /// <summary>
        /// Empties the queues and restarts the pass at sequence position 0; a finished test feeder
        /// can read its set again after this.
        /// </summary>
        public void ResetBufferIndex()
        {
            lock (Buffer)
            {
                foreach (var d in Buffer)
                {
                    d.Value.Clear();
                }

                this.BatchIndex = 0;
                this.AccumulatedCount = 0;
                this.TestCount = 0;
                this.TestModeFinished = false;
            }
        }

        /// <summary>
        /// Runs on the task that Run starts and wakes every 100 ms.
        /// </summary>
        private void LoadingTaskAction()
        {
            while (!this.IsDisposeLoadingTask)
            {
                Thread.Sleep(100);

                if (!this.IsRunLoadingTask)
                    continue;

                // No queues exist before a successful Setup or after Stop.
                if (Buffer.Count == 0)
                    continue;

                // A finished test pass loads nothing more until ResetBufferIndex.
                if (FeederType == FeederType.TestSet && TestModeFinished)
                    continue;  // 이미 다 읽었으므로, 안끝날까봐
   
            
                lock (Buffer)
                {
                    // Stop or Setup may have run since the checks above; they change the queues
                    // under this lock.
                    if (!this.IsRunLoadingTask || Buffer.Count == 0)
                        continue;

                    // Refills until the first descriptor's queue holds BufferSize items: e.g. with
                    // BufferSize 10 and 4 queued, six more feedable samples are loaded. The lock
                    // is held for the whole refill, so NextMinibatch waits meanwhile.
                    while (Buffer.First().Value.Count < BufferSize)
                    {
                        // Non-feedable samples load nothing but still advance BatchIndex.
                        if (Feedables[BatchSequence[BatchIndex]])
                        {
                            var currentTensorDataMap = new Dictionary<string, IData>();


                            var hasLabel = false;

                            foreach (var descriptor in DataSetDescriptionMap)
                            {
                                var info = descriptor.Value;

                                // A descriptor missing its type, its files or its infos adds
                                // nothing for this sample.
                                if (info.DataType == null) continue;

                                if (info.FileInfos == null) continue;

                                if (info.ImageInfos == null) continue;

                                // A new instance for each sample, so each queued item holds its
                                // own data.
                                var tensorData = Activator.CreateInstance(info.DataType) as IData;

                                if (tensorData == null) continue;


                                // The same sample index picks the file and the info in every
                                // descriptor, which ties their lists together by position.
                                var filePath = info.FileInfos[BatchSequence[BatchIndex]].FullName;
                                var imageInfo = info.ImageInfos[BatchSequence[BatchIndex]];

                                tensorData.SetData(imageInfo);
                         


                                if (descriptor.Value.IsLabel)
                                {
                                    // Label data comes from a file beside the image: e.g. d/a.bmp
                                    // becomes d/a.label.png.
                                    filePath = Path.ChangeExtension(filePath, ".label.png");
                            
                                }

                       
                                // Stays an empty rectangle when the project has no ROI; otherwise
                                // the first ROI's label bound is passed for every file.
                                var roiRect = new Rectangle();

                                if (ProjectInfo.RoiInfoList.Count > 0)
                                {
                                    roiRect = ProjectInfo.RoiInfoList.FirstRoiInfo().LabelNode.GlobalBound.ToRectangle();
                                }

                                tensorData.LoadFromFile(filePath, ProjectInfo.ImageChannel , roiRect );


                                Buffer[descriptor.Key].Enqueue(tensorData);

                                // Augmentable receives these same instances that were just queued.
                                currentTensorDataMap[info.TensorName] = tensorData;
                            }

                            // hasLabel is not changed in this loop, so Augmentable, when set, runs
                            // for every loaded sample.
                            if (!hasLabel)
                            {
                                Augmentable?.Run(currentTensorDataMap);
                            }



                            if (FeederType == FeederType.TestSet)
                            {
                                // TestCount counts test samples across all refills until
                                // ResetBufferIndex starts the pass again.
                                if (++TestCount == ProjectInfo.TestImageInfos.Count)
                                {
                                    // E.g. with 40 test images, loading the 40th sample ends the
                                    // pass and the refill stops, even if the queue is below
                                    // BufferSize.
                                    TestModeFinished = true;
                                    break;
                                }
                            }
                        }

                        // BatchIndex advances for skipped samples too, so one pass walks the whole
                        // sequence.
                        BatchIndex += 1;

                        // At the end of the sequence it is reshuffled (when RandomBatchMode is
                        // set) and reading starts over, so a non-test feeder keeps repeating its
                        // data.
                        if (BatchIndex >= BatchSequence.Count)
                        {
                            RandomBatchSequence();
                            BatchIndex = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns empty when stopped, also when stopped while waiting. Otherwise polls every 5 ms
        /// until minibatchCount samples are dequeued, each taking one item from every tensor queue;
        /// a test feeder whose pass has finished returns the fewer samples that were left.
        /// </summary>
        public IDictionary<string, IList<IData>> NextMinibatch(int minibatchCount)
        {
            if (!IsRunLoadingTask)
                return new Dictionary<string, IList<IData>>();

            // One result list per descriptor key, in the descriptor map's order.
            IDictionary<string, IList<IData>> tensorDataMap = new Dictionary<string, IList<IData>>();

            foreach (var pair in DataSetDescriptionMap)
            {
                tensorDataMap.Add(pair.Key, new List<IData>());
            }

            var cnt = 0;
            while (true)
            {
                // Loading stopped while waiting: nothing more comes, so it returns empty as well.
                if (!IsRunLoadingTask)
                    return new Dictionary<string, IList<IData>>();

                lock (Buffer)
                {
                    // Stop clears the queues under this lock; the check above then returns empty.
                    if (Buffer.Count > 0 && Buffer.First().Value.Count > 0)
                    {
                        foreach (var descriptor in DataSetDescriptionMap)
                        {
                            var queue = Buffer[descriptor.Key];
                            tensorDataMap[descriptor.Key].Add(queue.Dequeue());
                        }

                        cnt++;
                    }
                    // A finished test pass queues nothing more, so the samples taken are all
                    // that remain.
                    else if (FeederType == FeederType.TestSet && TestModeFinished)
                        break;
                }

                // cnt grows by at most one per pass, so the loop ends exactly at minibatchCount,
                // or earlier when a finished test pass has drained the queues.
                if (cnt == minibatchCount)
                    break;

                Thread.Sleep(5);
            }


            // Counts what was actually returned, which can be fewer than requested at the end of a
            // test pass.
            AccumulatedCount += cnt;



            return tensorDataMap;
        }

        private void GenerateClassBallance(bool classBallanceMode)
        {
            // Without balance mode, every class weighs 1.
            if (!classBallanceMode)
            {
                ClassBallance = Enumerable.Repeat(1f, ProjectInfo.ClassesInfoList.Count).ToList();
                return;
            }

            if (ProjectInfo.EDeepType == DeepType.Classification)
            {
                // For classification, each label of each image counts once toward its class index.
                var classCount = Enumerable.Repeat(0, ProjectInfo.ClassesInfoList.Count).ToList();

                foreach (var info in ProjectInfo.ImageInfoList.ReadOnlyInfos)
                {
                    foreach (var labelInfo in info.LabelInfos)
                    {
                        classCount[labelInfo.Class]++;
                    }
                }

                // Each count is divided by class 0's count: e.g. counts 50, 25 and 100 give 1, 0.5
                // and 2.
                ClassBallance = classCount.Select(item => (float)item / classCount[0]).ToList();

            }
            else
            {
                // Otherwise two pixel classes are weighed, value 0 and value 255, from the label
                // descriptors' files read as grayscale; other gray values are not counted.
                long negativeSum = 0; // 0
                long positiveSum = 0; // 255

                foreach (var pair in DataSetDescriptionMap)
                {
                    var descriptor = pair.Value;

                    if (!descriptor.IsLabel) continue;

                    if (descriptor.FileInfos == null) continue;

                    foreach (var file in descriptor.FileInfos)
                    {
                        var labelMat = new Mat(file.ToString(), ImreadModes.Grayscale);

                        // A file that cannot be read loads as an empty Mat and is skipped.
                        if (labelMat.IsEmpty) continue;

                        var histo = new long[256];

                        var labelMatArr = MatHelper.MatToByteArray(labelMat);

                        foreach (var b in labelMatArr)
                        {
                            histo[b]++;
                        }

                        negativeSum += histo[0];
                        positiveSum += histo[255];
                    }


                    // The sums carry over across label descriptors, so the assignment made after
                    // the last one covers them all: e.g. 900 zero pixels and 100 full ones give 1
                    // and 9.
                    this.ClassBallance = new List<float>() { negativeSum / (float)negativeSum, negativeSum / (float)positiveSum };
                }
            }
        }


        /// <summary>
        /// Takes the images whose TrainGroup equals the feeder type name. The test key takes
        /// TestImageInfos as they stand. Logs and returns false when no descriptor is a label set
        /// or the label set has no images.
        /// </summary>
        private bool GenerateBatchSequence()
        {
            if (DataSetDescriptionMap.Count(d => d.Value.IsLabel) == 0)
            {
                LogHelper.Error("Feeder: GenerateBatchSequence: 레이블 표시된 데이터셋 없음");
                return false;
            }

            var dataNameHashSet = new HashSet<string>();

            foreach (var pair in DataSetDescriptionMap)
            {
                var descriptor = pair.Value;

                // This is a deferred query, so each ToList or Select below reads the project lists
                // as they are at that moment.
                var infomations = ProjectInfo.ImageInfoList.Where(info => info.TrainGroup == FeederType.ToString());

                if (FeederType == ProjectInfo.TestKey)
                {
                   infomations  = ProjectInfo.TestImageInfos;

                }
                else if (FeederType == ProjectInfo.ComTestKey) 
                {
                    // Under the Com test key, both project lists are emptied before they are read
                    // below.
                    ProjectInfo.TestImageInfos.Clear();
                    ProjectInfo.ImageInfoList.Clear();
                }


                descriptor.ImageInfos = infomations.ToList();//먼저 읽어오고

                // FileInfos follows the same order as ImageInfos, so index i in both refers to one
                // image.
                descriptor.FileInfos = infomations.Select(info => new FileInfo(info.FullPath)).ToArray();//아무튼 모든 파일들

                if (pair.Value.IsLabel)
                {
                    // Duplicate paths count once, so n is the number of distinct label image
                    // paths: e.g. three paths give BatchSequence 0, 1, 2 before shuffling.
                    infomations.ToList().ForEach(info => dataNameHashSet.Add(info.FullPath));
                }
            }

            if (dataNameHashSet.Count == 0)
            {
                LogHelper.Error("Feeder: GenerateBatchSequence: 레이블 데이터셋의 길이가 0임");
                return false;
            }

            // Every index starts out feedable; SetFeedables can narrow this afterwards.
            BatchSequence.Clear();
            Feedables.Clear();

            for (int i = 0; i < dataNameHashSet.Count; i++)
            {
                BatchSequence.Add(i);
                Feedables.Add(true);
            }

            RandomBatchSequence();

            if (BufferSize <= 0)
            {
                // E.g. 25 samples give 10, and 4 samples give 4.
                BufferSize = Math.Min(10, BatchSize);
            }

            // Fresh queues; creating them also lets the loading loop run again after Stop cleared
            // the dictionary.
            foreach (var pair in DataSetDescriptionMap)
            {
                Buffer[pair.Key] = new Queue<IData>();
            }

            return true;
        }

        private void RandomBatchSequence()
        {
            if (!RandomBatchMode)
                return;

            // A new Random is seeded from RandomSeed on each call, so the reshuffles are
            // repeatable for a given seed and starting order.
            RandomShuffle.Shuffle(new Random(RandomSeed), BatchSequence);
        }

        private void CheckDescriptors(IEnumerable<DataSetDescription> dataSetDescriptions)
        {
            // A throw below leaves the map holding only the descriptors added before it.
            DataSetDescriptionMap.Clear();

            if (dataSetDescriptions.Count() == 0)
                throw new Exception("설명자가 비어있음.");

            // DataSetDescriptionMap 정리
            foreach (var descriptor in dataSetDescriptions)
            {
                var extention = descriptor.Extension;

                if (extention.First() != '.')
                {
                    extention = extention.Insert(0, ".");
                }


                // ITensorData를 상속해야됨 혹시몰라 체크 넣어둠
                if (!typeof(IData).IsAssignableFrom(descriptor.DataType))
                    throw new Exception("ITensorData 타입이 아닌 객체를 지정하였음");

                // 같은 이름이 있으면 안됨, 만들어둔 Dictionary에 존재하는지 확인
                if (DataSetDescriptionMap.ContainsKey(descriptor.TensorName))
                    throw new Exception("중복 할당된 텐서가 있음.");

                // The map is keyed by TensorName, which becomes the queue key and the minibatch
                // key.
                DataSetDescriptionMap[descriptor.TensorName] = descriptor;
            }
        }

        public IList<bool> CopyFeedables()
        {
            // Returns a copy, so callers can change it without touching the feeder's flags.
            return Feedables.ToList();
        }

        public IList<bool> SetFeedables(double feedableRate)
        {
            // Rates outside (0, 1] return an empty list and leave the flags unchanged.
            if (feedableRate <= 0 || feedableRate > 1)
            {
                return new List<bool>();
            }

            for (int i = 0; i < Feedables.Count; i++)
            {
                Feedables[i] = false;
            }

            // Math.Round rounds halves to even: 10 samples at 0.25 give 2.5, rounded to 2; 6
            // samples at 0.25 give 1.5, rounded to 2.
            var onCount = (int)Math.Round(BatchSize * feedableRate);

            // A rate below half a sample still turns one sample on, so at least one sample stays
            // feedable.
            if (onCount == 0)
            {
                var random = new Random(RandomSeed);
                Feedables[random.Next(0, Feedables.Count - 1)] = true;

                return Feedables.ToList();
            }

            try
            {
                IList<int> sequence = new List<int>();

                for (int i = 0; i < BatchSequence.Count; i++)
                {
                    sequence.Add(i);
                }

                // The same seed picks the same samples for a given count.
                RandomShuffle.Shuffle(new Random(RandomSeed), sequence);

                for (int i = 0; i < onCount; i++)
                {
                    Feedables[sequence[i]] = true;
                }
            }
            catch (Exception exception)
            {
                // On failure every sample becomes feedable again, and the empty list signals the
                // caller.
                for (int i = 0; i < Feedables.Count; i++)
                {
                    Feedables[i] = true;
                }

                LogHelper.Error("Feeder: SetFeedables: " + exception.Message);
                return new List<bool>();
            }

            return Feedables.ToList();
        }

        public bool SetFeedables(IList<bool> newFeedables, bool inverse = false)
        {
            // The counts must match, or nothing changes.
            if (newFeedables.Count != Feedables.Count)
                return false;

            var count = 0;

            if (inverse)
            {
                for (int i = 0; i < newFeedables.Count; i++)
                {
                    // Negates the caller's own list in place before it is copied.
                    newFeedables[i] = !newFeedables[i];
                }
            }

            for (int i = 0; i < Feedables.Count; i++)
            {
                Feedables[i] = newFeedables[i];

                if (Feedables[i])
                    count++;
            }

            // If no sample is on, one is turned on so the loading loop has something to load.
            if (count < 1)
            {
                var random = new Random(RandomSeed);
                Feedables[random.Next(0, Feedables.Count - 1)] = true;
            }

            return true;
        }

        public void Run()
        {
            // Starts the loading loop; nothing is loaded until Setup has built the queues.
            LoadingTask = Task.Run(this.LoadingTaskAction);
        }

        #region IDisposable Support
        private bool disposedValue = false;
        
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The loop sees this flag after its next 100 ms sleep or after a refill in
                    // progress, and Wait blocks until then; LoadingTask is null if Run was never
                    // called.
                    this.IsDisposeLoadingTask = true;

                    this.LoadingTask?.Wait();
                    this.LoadingTask?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support

    }
}
