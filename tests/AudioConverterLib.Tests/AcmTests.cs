/*
 * Checks cACM's static workflow against the fixed set of drivers it enumerates. Each test sets the
 * source format through static fields, then runs codec enumeration, named-format lookup or the
 * format chooser. It checks the returned values, the name lists and the raw bytes left in g_Bytes.
 */
using System;
using System.Linq;
using AudioConverterLib;
using Xunit;

// cACM keeps its state in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AcmTests
{
    /// <summary>
    /// Only the format tag varies between tests; rate, channels and bits are always 44100, 2 and
    /// 16.
    /// </summary>
    static void SetSource(int formatTag)
    {
        cACM.g_wFormatTag = formatTag;
        cACM.g_nSamplesPerSec = 44100;
        cACM.g_nChannels = 2;
        cACM.g_wBitsPerSample = 16;
    }

    [Fact]
    public void ACMEnumCodecs_lists_the_drivers_with_the_formats_the_source_converts_to()
    {
        SetSource(1);

        Assert.True(cACM.ACMEnumCodecs());

        Assert.Equal(2, cACM.codecs.count);
        Assert.Equal("MPEG Layer-3 Codec (msacm32 stand-in)", cACM.codecs.drivers[1].detail.Initialize().LongName);
        Assert.Equal(cACM.codecs.drivers[1].Tags.Length, cACM.codecs.drivers[1].TagCount);
        // The first driver's tag yields twelve format names for this source.
        Assert.Equal(12, cACM.acmTags["PCM"].Count);
        Assert.Contains("8000 Hz, 8 Bit, Mono", cACM.acmTags["PCM"]);
        Assert.Equal(new[] { "64 kBit/s, 44100 Hz, Stereo", "128 kBit/s, 44100 Hz, Stereo", "192 kBit/s, 44100 Hz, Stereo" }, cACM.acmTags["MPEG Layer-3"]);
        cACM.ACM_FormatTag mp3 = cACM.codecs.drivers[1].Tags[0];
        Assert.Equal("MPEG Layer-3", mp3.detail.getFormatTagDetails().FormatTagName);
        Assert.Equal(cACM.acmTags["MPEG Layer-3"], mp3.formats.Select(f => f.detail.getFormatDetails().FormatName));
        // Offsets follow the WAVEFORMATEX layout: tag at 0, channels at 2, rate at 4, average
        // bytes per second at 8, extra size at 16.
        byte[] bytes = mp3.formats[2].g_Bytes;
        Assert.Equal(85, BitConverter.ToInt16(bytes, 0));
        // A 192 kBit/s format gives 192000 / 8 = 24000 bytes per second.
        Assert.Equal(192000 / 8, BitConverter.ToInt32(bytes, 8));
        Assert.Equal(12, BitConverter.ToInt16(bytes, 16));
        Assert.Equal(44100, BitConverter.ToInt32(cACM.codecs.drivers[0].Tags[0].formats[11].g_Bytes, 4));
    }

    [Fact]
    public void ACMEnumCodecs_lists_nothing_when_the_source_is_unset()
    {
        // With tag 0, drivers and tags are still listed, but no formats are, so acmTags stays
        // empty.
        SetSource(0);

        cACM.ACMEnumCodecs();

        Assert.Empty(cACM.acmTags);
        Assert.Null(cACM.codecs.drivers[0].Tags[0].formats);
    }

    [Fact]
    public void GetWFX_leaves_the_bytes_of_the_named_format_and_says_whether_it_found_it()
    {
        SetSource(1);

        Assert.True(cACM.GetWFX("MPEG Layer-3", "128 kBit/s, 44100 Hz, Stereo"));
        Assert.True(cACM.g_bFouned);
        Assert.Equal(85, BitConverter.ToInt16(cACM.g_Bytes, 0));
        Assert.Equal(2, BitConverter.ToInt16(cACM.g_Bytes, 2));
        Assert.Equal(44100, BitConverter.ToInt32(cACM.g_Bytes, 4));
        Assert.Equal(128000 / 8, BitConverter.ToInt32(cACM.g_Bytes, 8));

        // The lookup needs an exact name for this source; an unlisted rate returns false and
        // leaves g_bFouned false.
        Assert.False(cACM.GetWFX("MPEG Layer-3", "128 kBit/s, 48000 Hz, Stereo"));
        Assert.False(cACM.g_bFouned);
    }

    [Fact]
    public void SelectFormat_returns_0_and_leaves_the_chosen_format_when_one_is_chosen_and_minus_1_when_not()
    {
        // SelectFormat takes its own rate, channels and bits rather than the static source fields.
        Assert.Equal(0, cACM.SelectFormat(44100, 2, 16));
        Assert.Equal(18, cACM.g_lSize);
        Assert.Equal(8000, BitConverter.ToInt32(cACM.g_Bytes, 4));
        Assert.Equal(0, cACM.SelectFormat(0, 0, 0));
        // Five channels yields -1, meaning no format was chosen.
        Assert.Equal(-1, cACM.SelectFormat(44100, 5, 16));
    }
}
