// Stand-in for SIPSorceryMedia.Abstractions: the media format types PelroTec names.
namespace SIPSorceryMedia.Abstractions
{
    /// <summary>
    /// Only VP8 here, unlike the library enum, which lists more codecs.
    /// </summary>
    public enum VideoCodecsEnum { VP8 }

    public enum VideoPixelFormatsEnum { Bgra }

    public struct VideoFormat
    {
        public VideoCodecsEnum Codec;
        public int FormatID;
        public int ClockRate;
        public string? Parameters;

        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string? parameters)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            Parameters = parameters;
        }
    }
}
