/*
 * Names the channels a setting can pick: all, or red, green or blue alone.
 */
namespace SolviTra.Core.NN.Nets
{
    public enum ChannelType
    {
        All,
        Red,
        Green,
        Blue,
    }
}
