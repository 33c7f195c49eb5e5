// Stands in for Emgu.CV.Structure: the colour types and MCvScalar the code uses.
namespace Emgu.CV.Structure
{
    public interface IColor { int Dimension { get; } }
    public struct Gray : IColor { public int Dimension => 1; }
    public struct Bgr : IColor { public int Dimension => 3; }
    public struct Rgb : IColor { public int Dimension => 3; }

    public struct MCvScalar
    {
        public double V0, V1, V2, V3;
        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0) { V0 = v0; V1 = v1; V2 = v2; V3 = v3; }
    }
}
