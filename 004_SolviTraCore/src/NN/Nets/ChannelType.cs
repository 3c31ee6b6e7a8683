namespace SolviTra.Core.NN.Nets
{
    /// <summary>
    /// Selects which colour channel of an image is used.
    /// </summary>
    public enum ChannelType
    {
        Origianl,
        Red,
        Green,
        Blue,
    }
}
