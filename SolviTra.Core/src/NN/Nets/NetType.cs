/*
 * Selectable network architectures; Invalid is first, so a default value means no architecture has
 * been chosen.
 */
namespace SolviTra.Core.NN.Nets
{
    public enum NetType
    {
        Invalid,
        Small,
        ResUNet,
        PSPNet,
        ClassificationSample,
        MobileNetV1,
        MobileNetV2,
        MobileNetV3,
        ResNet,
        AlexNet,
        DeepLabV3Plus,
    }
}
