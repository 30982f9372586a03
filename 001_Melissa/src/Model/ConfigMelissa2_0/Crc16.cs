/*
 * Computes a table-driven CRC-16 with the reflected polynomial 0xA001, starting from 0 with no
 * final XOR; the static constructor fills the 256-entry table once, before ComputeChecksum can
 * run.
 */
namespace Melissa.Model.ConfigMelissa2_0
{
    public static class Crc16
    {
        private const ushort Polynomial = 0xA001;

        private static readonly ushort[] Table;

        static Crc16()
        {
            Table = new ushort[256];

            for (ushort i = 0; i < Table.Length; i++)
            {
                ushort value = 0;
                ushort temp = i;

                for (byte j = 0; j < 8; j++)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ Polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }

                    temp >>= 1;
                }

                Table[i] = value;
            }
        }

        public static ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;

            for (int i = 0; i < bytes.Length; ++i)
            {
                // Each step folds one input byte into the low byte of crc and looks up the
                // precomputed remainder; an empty array returns 0.
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ Table[index]);
            }

            return crc;
        }
    }
}
