// Stand-in for the Unity engine (UnityEngine.Texture2D): holds the size of the image it was given, no pixels.
namespace UnityEngine
{
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size of PNG or JPEG data; false, with the texture unchanged, for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24)
                return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = BigEndian(data, 16, 4);
                height = BigEndian(data, 20, 4);
                return true;
            }
            if (data[0] != 0xFF || data[1] != 0xD8)
                return false;
            // JPEG: walk the segments to the frame header (SOF0-SOF15 less DHT C4, JPG C8, DAC CC).
            for (int i = 2; i + 9 < data.Length && data[i] == 0xFF; i += 2 + BigEndian(data, i + 2, 2))
            {
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = BigEndian(data, i + 5, 2);
                    width = BigEndian(data, i + 7, 2);
                    return true;
                }
            }
            return false;
        }

        static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | data[offset + i];
            return value;
        }
    }
}
