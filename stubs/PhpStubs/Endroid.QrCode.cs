// Stand-in for the PHP library Endroid QR Code (Endroid.QrCode), which NuGet does not serve: the settings that
// HealthDataQrCode makes, drawn by QRCoder into a PNG. The block size is rounded down (RoundBlockSizeModeMargin), so
// the image is the code's modules at size / modules pixels each, with a quiet zone only when a margin is set.
using Pchp.Core;
using QRCoder;

namespace Endroid.QrCode
{
    public class QrCode
    {
        internal string Data;
        internal QRCodeGenerator.EciMode Eci;
        internal QRCodeGenerator.ECCLevel Level;
        internal int Size, Margin;
        internal byte[] Foreground, Background;

        public static QrCode create(Context ctx, PhpString data) => new() { Data = data.ToString() };

        public QrCode setEncoding(Encoding.Encoding encoding) { Eci = encoding.Eci; return this; }
        public QrCode setErrorCorrectionLevel(ErrorCorrectionLevel.ErrorCorrectionLevelLow level) { Level = level.Level; return this; }
        public QrCode setSize(long size) { Size = (int)size; return this; }
        public QrCode setMargin(long margin) { Margin = (int)margin; return this; }
        public QrCode setRoundBlockSizeMode(RoundBlockSizeMode.RoundBlockSizeModeMargin mode) => this;
        public QrCode setForegroundColor(Color.Color color) { Foreground = color.Rgba; return this; }
        public QrCode setBackgroundColor(Color.Color color) { Background = color.Rgba; return this; }
    }
}

namespace Endroid.QrCode.Encoding
{
    public class Encoding(Context ctx, PhpString value)
    {
        internal QRCodeGenerator.EciMode Eci => value.ToString().Equals("UTF-8", StringComparison.OrdinalIgnoreCase) ? QRCodeGenerator.EciMode.Utf8 : QRCodeGenerator.EciMode.Default;
    }
}

namespace Endroid.QrCode.ErrorCorrectionLevel
{
    public class ErrorCorrectionLevelLow
    {
        public ErrorCorrectionLevelLow(Context ctx) { }

        internal QRCodeGenerator.ECCLevel Level => QRCodeGenerator.ECCLevel.L;
    }
}

namespace Endroid.QrCode.RoundBlockSizeMode
{
    public class RoundBlockSizeModeMargin
    {
        public RoundBlockSizeModeMargin(Context ctx) { }
    }
}

namespace Endroid.QrCode.Color
{
    // alpha runs from 0 (opaque) to 127 (transparent), as in PHP's GD.
    public class Color(Context ctx, long red, long green, long blue, long alpha)
    {
        internal byte[] Rgba => [(byte)red, (byte)green, (byte)blue, (byte)(255 - alpha * 255 / 127)];
    }
}

namespace Endroid.QrCode.Writer
{
    public class PngWriter
    {
        public PngWriter(Context ctx) { }

        public PngResult write(QrCode qrCode, object logo, object label, PhpArray options)
        {
            using var data = QRCodeGenerator.GenerateQrCode(qrCode.Data, qrCode.Level, eciMode: qrCode.Eci);
            var modules = data.ModuleMatrix.Count - 8;
            return new PngResult(new PngByteQRCode(data).GetGraphic(Math.Max(1, qrCode.Size / modules), qrCode.Foreground, qrCode.Background, qrCode.Margin > 0));
        }
    }

    public class PngResult(byte[] png)
    {
        public void saveToFile(PhpString path) => File.WriteAllBytes(path.ToString(), png);
    }
}
