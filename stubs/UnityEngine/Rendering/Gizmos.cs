// Plain stand-in for the Unity engine: Gizmos (editor drawing; nothing is drawn), with the
// Matrix4x4 it is placed by and Transform.localToWorldMatrix.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        // Row-major: m[row * 4 + column].
        float[] m;

        /// <summary>
        /// A default Matrix4x4, whose array is null, reads as the identity in this stub, whereas
        /// Unity's default Matrix4x4 is all zeros.
        /// </summary>
        float this[int row, int column] => m == null ? (row == column ? 1f : 0f) : m[row * 4 + column];

        public static Matrix4x4 identity => new Matrix4x4 { m = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0f, 0f), y = q * new Vector3(0f, s.y, 0f), z = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4 { m = new[] { x.x, y.x, z.x, pos.x, x.y, y.y, z.y, pos.y, x.z, y.z, z.z, pos.z, 0f, 0f, 0f, 1f } };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix4x4 { m = r };
        }
    }

    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix => parentValue == null
            ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : parentValue.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
