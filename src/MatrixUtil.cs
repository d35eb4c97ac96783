namespace ARSS.Util
{
    public static class MatrixUtil
    {
        // a 3x4 pose, row by row, to OpenGL's column-major 4x4
        public static double[] GetDMatrixFromOGLM(float[] m)
        {
            double[] result = new double[16];
            for (int i = 0; i < 12; ++i)
            {
                result[i % 4 * 4 + i / 4] = m[i];
            }
            result[15] = 1;
            return result;
        }
    }
}
