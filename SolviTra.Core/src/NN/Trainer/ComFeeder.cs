using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Nets.Common;
using System.IO.Pipes;
using System.Text;

namespace SolviTra.Core.NN.Trainer
{
    /// <summary>
    /// Feeder that takes images from another process over the local pipe "ClassificationPipe" and
    /// writes back one predicted class index per image.
    /// </summary>
    public class ComFeeder : IFeeder, IDisposable
    {
        /// <summary>
        /// 262144 byte, 256KB = 16 * 16 * 1024 
        /// </summary>
        public const int Size256KB = 262144;

        public FeederType FeederType { get; set; } = FeederType.Invalid;

        private bool IsDisposeLoadingTask { get; set; } = false;
        private bool IsRunLoadingTask { get; set; } = true;

        public Queue<List<Mat>> Buffer { get; set; } = new Queue<List<Mat>>();

        // The pipe each queued message came in on, and that of the one last handed out: its answer
        // goes back there, not to a session connected since.
        private Queue<NamedPipeClientStream> Senders { get; } = new Queue<NamedPipeClientStream>();
        private NamedPipeClientStream Sender { get; set; }

        /// <summary>
        /// Client end of a pipe on this machine ("."), used to read image messages (each result
        /// goes back on the stream its message came in on); the connection is started in the
        /// constructor, and a new stream connects for each later session.
        /// </summary>
        public NamedPipeClientStream Client { get; private set; } = new NamedPipeClientStream(
                                                                                 ".",
                                                                                 "ClassificationPipe",
                                                                                 PipeDirection.InOut,
                                                                                 PipeOptions.Asynchronous);

        public bool IsConnected = false;
        public ComFeeder(ProjectInfo projectInfo, FeederType feederType)
        {
            this.ProjectInfo = projectInfo;
            this.FeederType = feederType;

            this.LoadingTask = Task.Run(this.LoadingTaskAction);

            Client.ConnectAsync();
        }

        public ProjectInfo ProjectInfo { get; set; }
        public Task LoadingTask { get; set; }

        /// <summary>
        /// Background loop. A message is a 4-byte image count, then for each image a 4-byte length
        /// and that many encoded bytes. E.g. 2 images of 100 and 50 bytes: 4 + 4 + 100 + 4 + 50 =
        /// 162 bytes.
        /// </summary>
        private async Task LoadingTaskAction()
        {
            while (!this.IsDisposeLoadingTask)
            {
                Thread.Sleep(1);

                if (!this.IsRunLoadingTask)
                    continue;

                // 서버에 재연결
                if (!Client.IsConnected)
                {
                    if (this.IsConnected == true)
                    {
                        // A pipe stream connects only once, so the next session takes a new one.
                        Client = new NamedPipeClientStream(".", "ClassificationPipe", PipeDirection.InOut, PipeOptions.Asynchronous);
                        await Client.ConnectAsync();
                        this.IsConnected= false;
                    }
                }
                else
                {
                    Thread.Sleep(1);
                    IsConnected = true;
                    // One whole message is read, however the pipe splits or joins the writes.
                    byte[] recvBuf;
                    int nRead;
                    // A pipe reset by the other end, or closed by Dispose, ends the session as a
                    // closed one does.
                    try { recvBuf = await ReadMessageAsync(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { recvBuf = []; }
                    nRead = recvBuf.Length;
                    #region Connection Check
                    // A zero-byte read means the other end closed the pipe. The stream is closed
                    // (it may still report itself connected) and IsConnected stays set, so the
                    // loop connects again for the next session.
                    if (nRead == 0)
                    {
                        Client.Dispose();
                    }
                    else if (nRead == 4)
                    {
                        string message = Encoding.UTF8.GetString(recvBuf, 0, nRead);
                        // A 4-byte "PING" is a keep-alive and queues nothing.
                        if (message == "PING")
                        {
                            // PING 메시지는 로그 생략
                            continue;
                        }
                    }
                    #endregion

                    var matList = new List<Mat>();
                    if (nRead != 0)
                    {
                        int offset = 0;
                        // Fewer than 4 bytes cannot hold the count, so the message is rejected.
                        bool isValid = nRead >= 4;

                        int count = isValid ? BitConverter.ToInt32(recvBuf, offset) : 0;
                        offset += 4;

                        if (count < 0)
                            isValid = false;

                        for (int i = 0; isValid && i < count; i++)
                        {
                            if (nRead - offset < 4)
                            {
                                isValid = false;
                                break;
                            }

                            int length = BitConverter.ToInt32(recvBuf, offset);
                            offset += 4;

                            // Each length must fit in the bytes still unread, so the copy never
                            // goes past nRead.
                            if (length < 0 || length > nRead - offset)
                            {
                                isValid = false;
                                break;
                            }

                            byte[] imageBytes = new byte[length];
                            Array.Copy(recvBuf, offset, imageBytes, 0, length);
                            offset += length;

                            using (var buffer = new VectorOfByte(imageBytes))
                            {
                                var mat = new Mat();
                                // Decoded with the project's channels, as the feeders load files.
                                Emgu.CV.CvInvoke.Imdecode(imageBytes, ProjectInfo.ImageChannel == 3 ? ImreadModes.Color : ImreadModes.Grayscale, mat);
                                matList.Add(mat);
                            }
                        }

                        // On a bad message the Mats decoded so far are disposed and nothing is
                        // queued, so a batch is either queued whole or not at all.
                        if (!isValid)
                        {
                            foreach (var mat in matList)
                            {
                                mat.Dispose();
                            }

                            LogHelper.Error("ComFeeder: LoadingTaskAction: invalid message length");
                            continue;
                        }

                        // Locked because NextMinibatch dequeues on the caller's thread.
                        lock (this.Buffer)
                        {
                            this.Buffer.Enqueue(matList);
                            this.Senders.Enqueue(Client);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the count, then each image's length and bytes, as the message frames them. A
        /// "PING" in place of the count comes back alone. A pipe closed mid-message gives what was
        /// read, and one closed before a whole count gives nothing.
        /// </summary>
        private async Task<byte[]> ReadMessageAsync()
        {
            using var message = new MemoryStream();
            var field = new byte[4];

            if (await this.Client.ReadAtLeastAsync(field, 4, false) < 4)
                return message.ToArray();
            message.Write(field);

            if (Encoding.UTF8.GetString(field) == "PING")
                return message.ToArray();

            int count = BitConverter.ToInt32(field);
            for (int i = 0; i < count; i++)
            {
                int nField = await this.Client.ReadAtLeastAsync(field, 4, false);
                message.Write(field, 0, nField);

                int length = BitConverter.ToInt32(field);
                if (nField < 4 || length < 0)
                    break;

                byte[] imageBytes = new byte[length];
                int nImage = await this.Client.ReadAtLeastAsync(imageBytes, length, false);
                message.Write(imageBytes, 0, nImage);

                if (nImage < length)
                    break;
            }

            return message.ToArray();
        }

        public void Setup(IEnumerable<DataSetDescription> dataSetDescriptions, int bufferSize, bool randomBatchMode = true, bool classBallanceMode = true)
        {
            // Drops queued batches, then resumes loading.
            this.Stop();

            this.IsRunLoadingTask = true;
        }

        public void Stop()
        {
            this.IsRunLoadingTask = false;

            lock (this.Buffer)
            {
                Buffer.Clear();
                Senders.Clear();
            }
        }

        /// <summary>
        /// Returns the oldest queued batch, polling every 1 ms until one arrives; once loading has
        /// stopped it returns an empty list instead of waiting.
        /// </summary>
        public List<Mat> NextMinibatch()
        {
            var matList = new List<Mat>();
            // Feeding할 데이터가 없으면 대기.  

            while (true)
            {
                lock (this.Buffer)
                {
                    if (this.Buffer.Count != 0)
                    {
                        matList = this.Buffer.Dequeue();
                        Sender = Senders.Dequeue();
                        break;
                    }
                }

                if (!this.IsRunLoadingTask)
                    break;

                Thread.Sleep(1);
            }

            return matList;
        }

        /// <summary>
        /// Reply: a 4-byte count, then one 4-byte class index per input row, in input order, to the
        /// pipe the message came in on. A sender that has gone gets no reply.
        /// </summary>
        public void Write(IList<float[]> floatsList)
        {
            var maxIndexes = MaxIndexList(floatsList);

            using var ms = new MemoryStream();

            ms.Write(BitConverter.GetBytes(maxIndexes.Count), 0, 4); // 결과 수
            foreach (var result in maxIndexes)
            {
                ms.Write(BitConverter.GetBytes(result), 0, 4); // 결과
            }

            var sendData = ms.ToArray();
            try
            {
                Sender.Write(sendData, 0, sendData.Length);
                Sender.Flush();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }

        /// <summary>
        /// Arg max per row. Ties keep the lowest index because only a strictly larger value
        /// replaces it, e.g. {0.1, 0.7, 0.7} gives 1.
        /// </summary>
        private List<int> MaxIndexList(IList<float[]> floatsList)
        {
            var resultList = new List<int>();
            foreach (var floats in floatsList)
            {
                int maxIndex = 0;
                float maxValue = floats[0];

                for (int i = 1; i < floats.Length; i++)
                {
                    if (floats[i] > maxValue)
                    {
                        maxValue = floats[i];
                        maxIndex = i;
                    }
                }

                resultList.Add(maxIndex);
            }

            return resultList;

        }

        /// <summary>
        /// Hands the images of the next received message on as "input" data, however many
        /// minibatchCount asks for.
        /// </summary>
        public IDictionary<string, IList<IData>> NextMinibatch(int minibatchCount)
        {
            var inputs = new List<IData>();
            foreach (var mat in NextMinibatch())
            {
                var data = new SegGrayInputData();
                data.LoadFromMat(mat);
                inputs.Add(data);
            }
            return new Dictionary<string, IList<IData>> { ["input"] = inputs };
        }

        /// <summary>
        /// The loading loop runs from construction; Run lets it queue messages again after Stop.
        /// </summary>
        public void Run()
        {
            this.IsRunLoadingTask = true;
        }

        #region IDisposable Support
        private bool disposedValue = false;  
        
        /// <summary>
        /// Sets the loop's exit flag and closes the pipe, then waits for the loading task to end
        /// before disposing it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.IsDisposeLoadingTask = true;

                    // Closing the pipe ends a read that is waiting for the other end.
                    this.Client.Dispose();
                    this.LoadingTask.Wait();
                    this.LoadingTask.Dispose();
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
