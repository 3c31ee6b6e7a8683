/*
 * Writes a trained net, its optimizer state and project metadata into one binary file, and
 * rebuilds all three from such a file. PackSave writes a header taken from ProjectInfo, then the
 * net's name, a length-prefixed model state block and the optimizer state. UnPackLoad reads the
 * same fields in the same order and returns the header as string lists keyed by name. It then
 * picks a net constructor from the saved model type, loads the weights into it, and builds a new
 * optimizer from the saved optimizer name before loading that optimizer's state. Counts inside the
 * state blocks go through the LEB128 writer at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TorchSharp;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Nets.Modules.Optimizer;
using SolviTra.Core.NN.Nets.Modules.Sgmentation;
using SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus;
using SolviTra.Core.TorchSharp.Module;

namespace SolviTra.Core.NN.Services
{
    public class ModelPackService
    {
        public ModelPackService(ProjectInfo projectInfo)
        {
            ProjectInfo = projectInfo;
        }

        /// <summary>
        /// Only PackSave reads this; UnPackLoad takes every value from the file.
        /// </summary>
        private ProjectInfo ProjectInfo { get; }

        /// <summary>
        /// File layout, in order: the project header, the net's name, then a length-prefixed
        /// model state block, then the optimizer state running to end of file. UnPackLoad reads
        /// the same order, so any field added here must be read at the same spot there.
        /// </summary>
        public void PackSave(ModuleTensor module, Optimizer optimizer, string filePath)
        {
            var classInfos = ProjectInfo.ClassesInfoList.ReadOnlyInfos;
            var stateDict = module.state_dict();
            // FileMode.Create replaces any existing file at the path.
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            using var writer = new BinaryWriter(fs);
            SaveClassInfos(writer, classInfos);
            // The net's own name follows the header. For ResNet it is the depth, e.g. "R050",
            // which the model type alone does not give.
            byte[] netNameBytes = Encoding.UTF8.GetBytes(module.GetName());
            // The length is a plain four-byte Int32 ahead of the UTF-8 bytes, matching the
            // ReadInt32 then ReadBytes pair in UnPackLoad.
            writer.Write(netNameBytes.Length);
            writer.Write(netNameBytes);
            SaveModelState(writer, stateDict);
            SaveOptimState(writer, optimizer);
        }

        /// <summary>
        /// Writes this class's type name as a length-prefixed string, then the LEB128 counts of
        /// option groups and of per-parameter states, then each option and each state. UnPackLoad
        /// passes everything from here to end of file to optimizer.Load, so nothing may be written
        /// after this block.
        /// </summary>
        private void SaveOptimState(BinaryWriter writer, Optimizer optimizer)
        {
            writer.Write(this.GetType().Name);

            torch.optim.Optimizer.StateDictionary dict = optimizer.StateDictionary();

            // Both counts come before the entries so the reader knows how many of each follow; for
            // example, one option group and 120 states encode as the bytes 0x01 and 0x78.
            Encode(writer, dict.Options.Count);
            Encode(writer, dict.State.Count);

            foreach (var option in dict.Options)
            {
                option.SaveStateDict(writer);
            }

            foreach (var state in dict.State)
            {
                state.SaveStateDict(writer);
            }
        }

        private void SaveModelState(BinaryWriter writer, IDictionary<string, torch.Tensor> stateDict)
        {
            // Entries go to memory first so their total byte length is known and can be written
            // ahead of them. The loader uses that length both to cut out the model block and to
            // find the optimizer data after it.
            using var ms = new MemoryStream();
            using var tempWriter = new System.IO.BinaryWriter(ms);
            // The block holds a LEB128 entry count, then for each entry its key as a
            // length-prefixed string followed by the tensor.
            Encode(tempWriter, stateDict.Count);
            foreach (var entry in stateDict)
            {
                tempWriter.Write(entry.Key);
                entry.Value.Save(tempWriter);
            }

            long contentLength = ms.Length;
            writer.Write(contentLength);     // 먼저 상태 스트림의 전체 길이를 기록
            // Writing left the memory stream's position at its end, and CopyTo copies from the
            // current position, so the stream must be rewound first.
            ms.Position = 0;
            ms.CopyTo(writer.BaseStream);
        }

        private void SaveClassInfos(BinaryWriter writer, IReadOnlyCollection<ClassInfo> classInfos)
        {
            // The model type and optimizer type strings lead the file, and the loader uses them to
            // choose the net constructor and the optimizer.
            byte[] modelTypeBytes = Encoding.UTF8.GetBytes(ProjectInfo.ModelType);
            writer.Write(modelTypeBytes.Length);
            writer.Write(modelTypeBytes);

            byte[] optimizerBytes = Encoding.UTF8.GetBytes(ProjectInfo.OptimizerType);
            writer.Write(optimizerBytes.Length);
            writer.Write(optimizerBytes);

            // The fixed Int32 fields must keep this order: channel, width, height, divide factor,
            // divided width, divided height, then ROI x, y, width, height. Without an ROI the net
            // takes the whole image at the input size (as the nets and the feeder do) and the ROI
            // is empty; reading Roi would add a placeholder ROI to the project.
            var hasRoi = ProjectInfo.RoiInfoList.Count > 0;
            var roi = hasRoi ? ProjectInfo.RoiInfoList.Roi : System.Drawing.Rectangle.Empty;
            writer.Write(ProjectInfo.ImageChannel);
            writer.Write(ProjectInfo.InputWidth);
            writer.Write(ProjectInfo.InputHeight);
            writer.Write(ProjectInfo.DivideFactor);
            writer.Write(hasRoi ? ProjectInfo.RoiInfoList.DividedWidth : ProjectInfo.InputWidth);
            writer.Write(hasRoi ? ProjectInfo.RoiInfoList.DividedHeight : ProjectInfo.InputHeight);
            writer.Write(roi.X);
            writer.Write(roi.Y);
            writer.Write(roi.Width);
            writer.Write(roi.Height);

            // Both deep types store one more than the number of listed classes. Only the listed
            // classes' name and colour pairs follow.
            int classCount = ProjectInfo.EDeepType switch
            {
                DeepType.Classification => classInfos.Count + 1,
                DeepType.Segmentation => classInfos.Count + 1,
                _ => throw new NotImplementedException("구현 필요")
            };

            // The loader reads this value minus one as both the output channel count and the
            // number of name and colour pairs to read, so the rebuilt net has one output per
            // listed class, as in training.
            writer.Write(classCount);

            // With three listed classes the count written above is 4, and three name and colour
            // pairs follow. Each string is UTF-8 with an Int32 byte-length prefix, so an empty
            // name writes a zero length and no bytes.
            foreach (var classInfo in classInfos)
            {
                byte[] classNameBytes = Encoding.UTF8.GetBytes(classInfo.Name);
                writer.Write(classNameBytes.Length);
                writer.Write(classNameBytes);

                byte[] colorBytes = Encoding.UTF8.GetBytes(classInfo.Color);
                writer.Write(colorBytes.Length);
                writer.Write(colorBytes);
            }
        }

        public void UnPackLoad(out ModuleTensor moduleTensor, out Optimizer optimizer, string filePath,
            out Dictionary<string, List<string>> modelClassInfos, string deviceType = "CUDA")
        {
            // The whole file is read into memory. Header fields are parsed in sequence from one
            // reader, and the model and optimizer blocks are later copied out of the byte array by
            // offset.
            var allBytes = File.ReadAllBytes(filePath);
            var ms = new MemoryStream(allBytes);
            var reader = new BinaryReader(ms);

            modelClassInfos = new Dictionary<string, List<string>>();

            // The first string is the model type, which selects the constructor below.
            int nameLength = reader.ReadInt32();
            var modelName = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            modelClassInfos["ModelDeepType"] = new List<string>(1) { modelName };

            nameLength = reader.ReadInt32();
            var optimizerName = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            modelClassInfos["ModelOptimizerType"] = new List<string>(1) { optimizerName };

            int imageChannel = reader.ReadInt32();
            modelClassInfos["ModelImageChannel"] = new List<string>(1) { $"{imageChannel}" };

            int imagewidth = reader.ReadInt32();
            modelClassInfos["ModelImageWidth"] = new List<string>(1) { $"{imagewidth}" };

            int imageHeight = reader.ReadInt32();
            modelClassInfos["ModelImageHeight"] = new List<string>(1) { $"{imageHeight}" };

            int dividFactor = reader.ReadInt32();
            modelClassInfos["ModelDividFactor"] = new List<string>(1) { $"{dividFactor}" };

            // imagewidth and imageHeight now take the divided width and height, and these later
            // values are the ones the net is built with below.
            imagewidth = reader.ReadInt32();
            modelClassInfos["ModelDividWidth"] = new List<string>(1) { $"{imagewidth}" };

            imageHeight = reader.ReadInt32();
            modelClassInfos["ModelDividHeight"] = new List<string>(1) { $"{imageHeight}" };

            modelClassInfos["ModelRoiX"] = new List<string>(1) { $"{reader.ReadInt32()}" };
            modelClassInfos["ModelRoiY"] = new List<string>(1) { $"{reader.ReadInt32()}" };
            modelClassInfos["ModelRoiWidth"] = new List<string>(1) { $"{reader.ReadInt32()}" };
            modelClassInfos["ModelRoiHeight"] = new List<string>(1) { $"{reader.ReadInt32()}" };

            // The stored value is the class count plus one, so 4 on disk gives three output
            // channels and three name and colour pairs. A stored 0 gives -1, and the loop reads
            // nothing.
            int outputChannel = reader.ReadInt32() - 1;
            modelClassInfos["ModelClassNameColor"] = new List<string>();
            for (int i = 0; i < outputChannel; i++)
            {
                int classLength = reader.ReadInt32();
                var className = Encoding.UTF8.GetString(reader.ReadBytes(classLength));

                int colorLength = reader.ReadInt32();
                var classColor = Encoding.UTF8.GetString(reader.ReadBytes(colorLength));

                modelClassInfos["ModelClassNameColor"].Add(className + "," + classColor);
            }

            // The net name comes after the header. It supplies the ResNet depth and the
            // DeepLabV3Plus module name.
            nameLength = reader.ReadInt32();
            var netName = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));

            var modelStateDataLength = reader.ReadInt64();
            // After ReadInt64, the position sits on the first model byte. Nothing below advances
            // ms, so this position stays valid for locating the optimizer block as well.
            var modelStateOffset = ms.Position;

            var modelStateData = new byte[modelStateDataLength];
            Array.Copy(allBytes, modelStateOffset, modelStateData, 0, modelStateData.Length);
            var modelStateReader = new BinaryReader(new MemoryStream(modelStateData));

            var device = torch.CPU;
            // Any value other than "CPU" asks for CUDA and falls back to the CPU when no CUDA
            // device is available.
            if (deviceType != "CPU")
            {
                device = torch.cuda.is_available() ? torch.CUDA : torch.CPU;
            }

            // Size, channel count and class count come from the header, so the layer shapes line
            // up with the saved weights. An unknown model type throws, and for ResNet, Enum.Parse
            // throws when the net name is not a LayerType member.
            moduleTensor = modelName switch
            {
                "MobileNetV1" => new MobileNetV1("MobileNetV1", imagewidth, imageHeight, imageChannel, outputChannel,
                    device),
                "MobileNetV2" => new MobileNetV2("MobileNetV2", imagewidth, imageHeight, imageChannel, outputChannel,
                    dropout: 0.2, device: device),
                "MobileNetV3" => new MobileNetV3("MobileNetV3",
                    imagewidth,
                    imageHeight,
                    imageChannel,
                    outputChannel,
                    MobileNetV3.NetType.Large,
                    dropOut: 0.2,
                    device: device),
                "ResNet" => new ResNet(
                    resType: Enum.Parse<ResNet.LayerType>(netName),
                    input_width: imagewidth,
                    input_height: imageHeight,
                    input_channel: imageChannel,
                    num_classes: outputChannel,
                    device: device),
                "ResUNet" => new ResUNet("ResUNet",
                    imagewidth,
                    imageHeight,
                    imageChannel,
                    outputChannel,
                    device),
                "AlexNet" => new AlexNet("AlexNet", imagewidth, imageHeight, imageChannel, outputChannel, device: device),
                "PSPNet" => new PSPNet("PSPNet", imagewidth, imageHeight, imageChannel, outputChannel, device),
                // Rebuilt under its saved name, which its layer names include.
                "DeepLabV3Plus" => new Modeling(netName, imagewidth, imageHeight, imageChannel,
                    "ResNet101", outputChannel, 16, device: device),
                _ => throw new Exception()
            };

            // Loading is done with strict set, so the rebuilt net's parameter names are expected
            // to match the saved ones exactly.
            moduleTensor.Load(modelStateReader, strict: true);

            // ms.Position still marks the start of the model block, so adding the block length
            // gives the optimizer offset. For example, a block starting at 300 with length 10,000
            // puts the optimizer data at 10,300 through end of file.
            var optimDataOffset = ms.Position + modelStateDataLength;
            var optimData = new byte[allBytes.Length - optimDataOffset];
            Array.Copy(allBytes, optimDataOffset, optimData, 0, optimData.Length);

            var optimReader = new BinaryReader(new MemoryStream(optimData));

            // The optimizer is built new over the rebuilt net's parameters with the value 0.001,
            // and its saved state is then loaded on top. A name that parses but is not Adam or
            // AdamW throws, as does a name that does not parse.
            if (Enum.TryParse<OptimizerType>(optimizerName, out var optimizerType))
            {
                optimizer = optimizerType switch
                {
                    OptimizerType.Adam => new AdamOptimizer(moduleTensor.parameters(), 0.001),
                    OptimizerType.AdamW => new AdamWOptimizer(moduleTensor.parameters(), 0.001),
                    _ => throw new NotImplementedException("UnPackLoad - 구현되지 않은 Optimizer")
                };

                optimizer.Load(optimReader);
            }
            else
            {
                throw new NotImplementedException("UnPackLoad - Optimizer Load Fail");
            }
        }


        /// <summary>
        /// Writes a non-negative value as unsigned LEB128: seven bits per byte, lowest first, with
        /// the high bit set on every byte except the last. For 300, the low seven bits are 44 and 2
        /// remains, so the bytes are 172 (44 plus the high bit) and then 2.
        /// </summary>
        private void Encode(BinaryWriter writer, long value)
        {
            //LEB128 - 데이터 스트림을 효율적으로 인코딩
            // 큰 수는 여러 바이트로, 작은 수는 한바이트로 처리한다.

            if (value < 0)
            {
                throw new NotImplementedException("LEB128 encoding of negative numbers");
            }

            // Zero reaches the break on the first pass and writes a single 0 byte. The largest
            // long takes nine bytes, since 63 bits need nine groups of seven.
            while (true)
            {
                var next = value & 0b_0111_1111;
                value >>= 7;

                if (value == 0)
                {
                    writer.Write((byte)next);
                    break;
                }

                writer.Write((byte)(next | 0b_1000_0000));
            }
        }
    }
}
