namespace PowerWheel
{
    // The padlock drawn over a locked power (Looks): light where the shape is,
    // a dark border around it so that it reads on an icon of any colour, and
    // see-through everywhere else.
    //
    // Drawn at 24×30, x right and y up.
    internal static class Padlock
    {
        internal const int Width = 24;
        internal const int Height = 30;

        /// <summary>
        /// The values a mask pixel can take.
        /// </summary>
        internal const byte Clear = 0;
        internal const byte Light = 1;
        internal const byte Dark = 2;

        internal static byte[] Mask()
        {
            return Mask(1);
        }

        // the same picture at a multiple of its size: each pixel is sampled at
        // its centre, and the border grows with the scale.
        internal static byte[] Mask(int scale)
        {
            // At scale 4 the mask is 96×120, one byte per pixel, row by row from the bottom.
            int width = Width * scale, height = Height * scale;
            byte[] mask = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    mask[y * width + x] = Shape((x + 0.5f) / scale, (y + 0.5f) / scale);
            // a clear pixel within reach of the picture gets the border
            byte[] result = (byte[])mask.Clone();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (mask[y * width + x] == Clear && TouchesLight(mask, width, height, x, y, scale))
                        result[y * width + x] = Dark;
            return result;
        }

        // which kind of pixel stands at this point of the plane: the body with a
        // dark keyhole in it, and a half-ring shackle above the body
        private static byte Shape(float x, float y)
        {
            // The body fills x 3–21 and y 1–17; the keyhole is a circle of radius 2.6 at (12, 11)
            // with a slot 2.2 wide running down to y 5.
            if (x >= 3f && x <= 21f && y >= 1f && y <= 17f)
            {
                float dx = x - 12f, dy = y - 11f;
                bool keyhole = dx * dx + dy * dy <= 2.6f * 2.6f || (dx >= -1.1f && dx <= 1.1f && y >= 5f && y <= 11f);
                return keyhole ? Dark : Light;
            }
            float ax = x - 12f, ay = y - 17f, r2 = ax * ax + ay * ay;
            // The shackle is the upper half of a ring 5.5 to 8.5 from (12, 17).
            return ay >= 0f && r2 >= 5.5f * 5.5f && r2 <= 8.5f * 8.5f ? Light : Clear;
        }

        private static bool TouchesLight(byte[] shape, int width, int height, int x, int y, int reach)
        {
            for (int dy = -reach; dy <= reach; dy++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int nx = x + dx, ny = y + dy;
                    // At reach 1 all eight neighbours count; a larger reach takes a rough disc:
                    // reach 4 counts offsets with dx²+dy² up to 20.
                    if ((reach == 1 || dx * dx + dy * dy <= reach * reach + reach) && (dx != 0 || dy != 0) &&
                        nx >= 0 && nx < width && ny >= 0 && ny < height && shape[ny * width + nx] == Light)
                        return true;
                }
            return false;
        }
    }
}
