using System;
using AudioConverterLib;

// Lists the ACM codecs for a PCM source of 44100 Hz, 16 bit, stereo, prints the bytes of the
// format named on the command line, and opens the format chooser.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: AcmExample TAG FORMAT");
            return 1;
        }
        // cACM reads the source format from these static fields, so set them before ACMEnumCodecs.
        // A tag of 0 lists no formats.
        cACM.g_wFormatTag = 1;
        cACM.g_nSamplesPerSec = 44100;
        cACM.g_wBitsPerSample = 16;
        cACM.g_nChannels = 2;
        cACM.ACMEnumCodecs();
        for (int i = 0; i < cACM.codecs.count; i++)
        {
            Console.WriteLine(cACM.codecs.drivers[i].detail.Initialize().LongName);
            foreach (cACM.ACM_FormatTag tag in cACM.codecs.drivers[i].Tags)
            {
                Console.WriteLine("  " + tag.detail.getFormatTagDetails().FormatTagName);
                foreach (cACM.ACM_Format format in tag.formats)
                    Console.WriteLine("    " + format.detail.getFormatDetails().FormatName);
            }
        }

        cACM.GetWFX(args[0], args[1]);
        // Prints the 18 fixed bytes plus the extra count stored at offset 16. For MPEG Layer-3
        // that count is 12, so 30 bytes are printed.
        if (cACM.g_bFouned)
            Console.WriteLine(args[0] + ", " + args[1] + ": " + BitConverter.ToString(cACM.g_Bytes, 0, 18 + BitConverter.ToInt16(cACM.g_Bytes, 16)).Replace('-', ' '));
        else
            Console.WriteLine(args[0] + ", " + args[1] + ": not found");

        Console.WriteLine("SelectFormat(44100, 2, 16): " + cACM.SelectFormat(44100, 2, 16));
        return 0;
    }
}
