/*
 * Describes one tensor's data set for the feeders. Feeder keys it by TensorName, uses IsLabel to
 * mark the label set, creates a DataType instance for each sample, and fills ImageInfos and
 * FileInfos in the same per-sample order.
 */
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.NN.Infomation;
using System.IO;

namespace SolviTra.Core.NN.Trainer
{
    public class DataSetDescription
    {
        public string Dir { get; set; } = string.Empty;

        public string Extension { get; set; } = string.Empty;
        public string InfoExtension { get; set; } = string.Empty;
        public string TensorName { get; set; } = string.Empty;

        public bool IsLabel { get; set; } = false;
        public List<ImageInfo> ImageInfos { get; set; } = new List<ImageInfo>();

        public Type DataType { get; set; }
        public Type DataInfoType { get; set; }

        internal FileInfo[] FileInfos { get; set; }

    }
}
