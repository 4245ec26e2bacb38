/*
 * Tests two image processors that depend on files: rotated template matching, which reads a
 * template image and writes a learned model, and super-resolution, which loads an ONNX model from
 * a Models folder beside the test binaries. Flat and Run come from ProcessorTests through the
 * using static directive. The super-resolution test writes its own minimal ONNX model from
 * hand-encoded protobuf bytes, so its expected output can be checked pixel by pixel.
 */
using System.Text;
using Emgu.CV;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Processors;
using Xunit;
using static Backend.Tests.ImageProcessing.ProcessorTests;

namespace Backend.Tests.ImageProcessing;

public class MatchingTests
{
    [Fact]
    public void Rotated_template_matching_finds_a_pasted_rotated_template()
    {
        // a textured 40x30 template pasted at (120, 70), turned 30 degrees counter-clockwise, into a textured scene
        var rnd = new Random(7);
        var tpl = Flat(40, 30, 0);
        for (var y = 0; y < 30; y++)
            for (var x = 0; x < 40; x++) tpl.Data[y, x, 0] = (byte)(((x / 5 * 7 + y / 5 * 13) * 37 + x / 5 * y / 5 * 11) % 256);
        var scene = Flat(200, 150, 0);
        double rad = 30 * Math.PI / 180, cs = Math.Cos(rad), sn = Math.Sin(rad);
        for (var y = 0; y < 150; y++)
            for (var x = 0; x < 200; x++)
            {
                // Inverse mapping: each scene pixel is rotated about (120, 70) into template
                // coordinates, and 20 and 15 (half of 40 and 30) move the origin to the template's
                // corner. Example: scene (120, 70) maps to u = 20, v = 15, the template centre.
                double dx = x - 120, dy = y - 70;
                var u = (int)Math.Floor(dx * cs - dy * sn + 20);
                var v = (int)Math.Floor(dx * sn + dy * cs + 15);
                // Pixels that land inside the template copy it; all other pixels get random noise.
                scene.Data[y, x, 0] = u is >= 0 and < 40 && v is >= 0 and < 30 ? tpl.Data[v, u, 0] : (byte)rnd.Next(256);
            }
        var dir = Directory.CreateTempSubdirectory("tm").FullName;
        tpl.Save(Path.Combine(dir, "template.png"));
        var p = new RotatedTemplateMatchingProcessor();
        // model.bin does not exist before this run; the assertion below expects the processor to
        // create it.
        Run(p, scene, ("TemplatePath", Path.Combine(dir, "template.png")), ("ModelPath", Path.Combine(dir, "model.bin")),
            ("ToleranceAngle", 45.0), ("MatchThreshold", 0.6));
        Assert.True((bool)p.OutputData["Matched"]!, p.OutputData.GetValueOrDefault("Message") as string);
        // The centre must lie within one pixel of (120, 70), and the angle within two degrees of
        // 30.
        Assert.InRange((double)p.OutputData["CenterX"]!, 119, 121);
        Assert.InRange((double)p.OutputData["CenterY"]!, 69, 71);
        Assert.InRange((double)p.OutputData["Angle"]!, 28, 32);
        Assert.True(File.Exists(Path.Combine(dir, "model.bin"))); // learned model saved for the next run
        // Reached only when every assertion above has passed.
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Super_resolution_runs_the_onnx_model_and_enlarges_the_image()
    {
        // The file goes where the processor looks for it: a Models folder under the test output
        // folder, named FSRCNN_x2.onnx to match Model FSRCNN and Scale 2.
        var models = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Models")).FullName;
        File.WriteAllBytes(Path.Combine(models, "FSRCNN_x2.onnx"), NearestX2Model());
        var img = Flat(8, 6, 10);
        // One bright pixel at row 2, column 3 of an 8 × 6 image whose other pixels are all 10.
        img.Data[2, 3, 0] = 200;
        var result = Run(new SuperResolutionProcessor(), img, ("Model", "FSRCNN"), ("Scale", "2"));
        Assert.Equal(new System.Drawing.Size(16, 12), result.Size);
        // Nearest ×2 turns source row 2, column 3 into rows 4–5 and columns 6–7, so result row 5,
        // column 7 is 200, while the corner stays 10.
        Assert.Equal(200, result.Data[5, 7, 0]);
        Assert.Equal(10, result.Data[0, 0, 0]);
    }

    /// <summary>
    /// A tiny ONNX model written here (opset 7): input [1,H,W,1] → Upsample nearest ×2 → output [1,2H,2W,1],
    /// channels last in and out as a TensorFlow model converted by tf2onnx (the processor's FSRCNN/EDSR .pb) is.
    /// </summary>
    private static byte[] NearestX2Model()
    {
        // Protobuf base-128 varint: 7 bits per byte, lowest group first, with the high bit set
        // while more bytes follow; 300 encodes as 0xAC 0x02.
        static byte[] Varint(ulong v) { var b = new List<byte>(); do { b.Add((byte)(v & 0x7F | (v > 0x7F ? 0x80u : 0))); v >>= 7; } while (v > 0); return b.ToArray(); }
        // Length-delimited field: the key is the field number shifted left by 3 with wire type 2,
        // then the body length as a varint, then the body.
        static byte[] Msg(int field, params byte[][] parts) { var body = parts.SelectMany(p => p).ToArray(); return [.. Varint((ulong)(field << 3 | 2)), .. Varint((ulong)body.Length), .. body]; }
        static byte[] Str(int field, string s) => Msg(field, Encoding.UTF8.GetBytes(s));
        // A wire type 0 key followed by the value as a varint.
        static byte[] Int(int field, long v) => [.. Varint((ulong)(field << 3)), .. Varint((ulong)v)];
        // Wire type 5: the key, then the four raw float bytes from BitConverter.
        static byte[] Flt(int field, float v) => [.. Varint((ulong)(field << 3 | 5)), .. BitConverter.GetBytes(v)];
        // A string gives a named, symbolic dimension; an int gives a fixed size.
        static byte[] Dim(object d) => Msg(1, d is string s ? Str(2, s) : Int(1, (int)d));
        static byte[] Value(string name, params object[] dims) => [.. Str(1, name), .. Msg(2, Msg(1, Int(1, 1), Msg(2, dims.Select(Dim).ToArray())))];
        var upsample = Msg(1, Str(1, "input"), Str(2, "output"), Str(4, "Upsample"),
            Msg(5, Str(1, "mode"), Int(20, 3), Str(4, "nearest")),
            Msg(5, Str(1, "scales"), Int(20, 6), Flt(7, 1), Flt(7, 2), Flt(7, 2), Flt(7, 1)));
        // Output height and width stay symbolic because they depend on the input size.
        var graph = Msg(7, upsample, Str(2, "x2"), Msg(11, Value("input", 1, "h", "w", 1)), Msg(12, Value("output", 1, "h2", "w2", 1)));
        return [.. Int(1, 3), .. Msg(8, Int(2, 7)), .. graph];
    }
}
