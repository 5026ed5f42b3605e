// Stand-in for Zen.Barcode's BarcodeDrawFactory.CodeQr: draws a real QR code through QRCoder; not the original library.
using System;
using System.Drawing;
using QRCoder;

namespace Zen.Barcode
{
    public static class BarcodeDrawFactory
    {
        public static QrDraw CodeQr { get; } = new QrDraw();
    }

    public sealed class QrDraw
    {
        /// <summary>A black-on-white QR code of the text, at most maxBarHeight pixels high.</summary>
        public Image Draw(string text, int maxBarHeight)
        {
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            using (var code = new QRCode(data))
                return code.GetGraphic(Math.Max(1, maxBarHeight / data.ModuleMatrix.Count));
        }
    }
}
