/*
 * Decodes fixed-layout journal records from byte arrays at a given offset.
 * RecordJournaSignalizatoin reads an 8-byte record number, an 8-byte time, 30 bytes of signal
 * flags turned into a list of SignData, seven scalar floats and two 20-element float arrays, and
 * can render the values as text. RecordJournaAnalogMeasure reads the same 16-byte header followed
 * by five floats and the same two arrays. COUNT_BYTE on each type gives the stride a caller uses
 * to step from one record to the next.
 */
using System.Collections.Generic;
using System;
using Modbus.Utility;
using static Modbus.MemoryMap.MemoryMapDevice.RecordJournaSignalizatoin;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// класс описывающий запись журнала сигнализации
    /// </summary>
    public class RecordJournaSignalizatoin
    {
        /// <summary>
        /// идентификатор сработавшего события
        /// </summary>
        public bool IsNewEvent;

        /// <summary>
        /// QWORD – Уникальный номер записи журнала
        /// </summary>
        public ulong RecorderNumber;

        /// <summary>
        /// QWORD – время когда произошло событие
        /// </summary>
        public DateTime TimeStamp;

        /// <summary>
        /// List байты данных
        /// </summary>
        public List<SignData> ListSignalIds = new List<SignData>();

        /// <summary>
        /// Uаб
        /// </summary>
        public float Uab;

        /// <summary>
        /// Iаб
        /// </summary>
        public float Iab;

        /// <summary>
        /// kп Uаб
        /// </summary>
        public float kpUab;

        /// <summary>
        /// kп Iаб
        /// </summary>
        public float kpIab;

        /// <summary>
        /// Upод
        /// </summary>
        public float Upod;

        /// <summary>
        /// Tшкаф
        /// </summary>
        public float TShkaf;

        /// <summary>
        /// Tпомещ
        /// </summary>
        public float TPomesh;

        /// <summary>
        /// 20 аккумуляторов
        /// </summary>
        public float[] UaAkk = new float[20];

        /// <summary>
        /// 20 ТА
        /// </summary>
        public float[] TaAkk = new float[20];

        /// <summary>
        /// Fields are read in declaration order from a cursor that starts at offset.
        /// </summary>
        public RecordJournaSignalizatoin(byte[] data, int offset = 0)
        {
            // Any exception while reading ends parsing at that point; fields not yet read keep
            // their defaults and the caller gets no error.
            try
            {
                int i = offset;
                RecorderNumber = Convert.GetDDWordInd(data, i);
                i += 8;

                ulong time = Convert.GetDDWordInd(data, i);
                TimeStamp = Convert.FromUnixTime(time);
                i += 8;

                //признаки сигналов

                //добавляем информацию о событиях
                for (int j = 0; j < 30; j++)
                    for (int c = 0; c < 8; c++)
                    {
                        // Each set bit becomes one signal whose id is byte index × 8 + bit index:
                        // if byte 2 is 0x05, bits 0 and 2 are set, giving ids 16 and 18.
                        if ((data[i + j] & 1 << (c)) > 0)
                        {
                            try
                            {
                                ListSignalIds.Add(new SignData(j * 8 + c, 1));
                            }
                            catch (Exception) { }
                        }
                    }
                    // Runs once, after both flag loops, to step past all 30 flag bytes; ids
                    // therefore range from 0 to 239.
                    i += 30;

                Uab = Convert.GetFloatInd(data, i);
                i += 4;

                Iab = Convert.GetFloatInd(data, i);
                i += 4;

                kpUab = Convert.GetFloatInd(data, i);
                i += 4;

                kpIab = Convert.GetFloatInd(data, i);
                i += 4;

                Upod = Convert.GetFloatInd(data, i);
                i += 4;

                TShkaf = Convert.GetFloatInd(data, i);
                i += 4;

                TPomesh = Convert.GetFloatInd(data, i);
                i += 4;

                // The 20 voltages come first in the buffer, then the 20 values of TaAkk.
                for (int j = 0; j < UaAkk.Length; j++)
                {
                    UaAkk[j] = Convert.GetFloatInd(data, i);
                    i += 4;
                }

                for (int j = 0; j < TaAkk.Length; j++)
                {
                    TaAkk[j] = Convert.GetFloatInd(data, i);
                    i += 4;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// получить строку из значений параметров
        /// </summary>
        public string GetStingDataParams()
        {
            // Scalars use the "0.###" format, at most three decimals, so 12.34567 gives "12.346";
            // the array values use default float formatting.
            string res = "";

            res += "Uаб = " + this.Uab.ToString("0.###") + "\n";
            res += "Iаб = " + this.Iab.ToString("0.###") + "\n";
            res += "kп Uаб = " + this.kpUab.ToString("0.###") + "\n";
            res += "kп Iаб = " + this.kpIab.ToString("0.###") + "\n";
            res += "Uпод = " + this.Upod.ToString("0.###") + "\n";
            res += "Tшкаф = " + this.TShkaf.ToString("0.###") + "\n";
            res += "Tпомещ = " + this.TPomesh.ToString("0.###") + "\n";

            // UaAkk and TaAkk are both 20 long, so index j covers both; each pair is printed on
            // one line, and no newline follows the last pair (j = 19).
            for (int j = 0; j < this.UaAkk.Length; j++)
            {
                res += "Uа[" + (j + 1) + "] = " + this.UaAkk[j] + "    ";
                res += "Tа[" + (j + 1) + "] = " + this.TaAkk[j] + (j < this.UaAkk.Length - 1 ? "\n" : "");
            }

            return res;
        }

        /// <summary>
        /// Used by JournalListInformation as the step between consecutive records and to size its
        /// stored list.
        /// </summary>
        public const int COUNT_BYTE = 236;
        /// <summary>
        /// структура сигналов
        /// </summary>
        public class SignData
        {
            /// <summary>
            /// Bit position taken from the flag bytes, 0 to 239.
            /// </summary>
            public int SignalId;
            /// <summary>
            /// The only caller shown always passes 1.
            /// </summary>
            public byte SignType;
            public SignData(int signalId, byte signType)
            {
                SignalId = signalId;
                SignType = signType;
            }
        };
    }

    /// <summary>
    /// Analog measurement journal record with the same number and time header as the signalling
    /// record, but without signal flags.
    /// </summary>
    public class RecordJournaAnalogMeasure
    {
        /// <summary>
        /// QWORD – Уникальный номер записи журнала
        /// </summary>
        public ulong RecorderNumber;

        /// <summary>
        /// QWORD – время когда произошло событие
        /// </summary>
        public DateTime TimeStamp;


        /// <summary>
        /// Uаб
        /// </summary>
        public float Uab;

        /// <summary>
        /// Iаб
        /// </summary>
        public float Iab;


        /// <summary>
        /// Tшкаф
        /// </summary>
        public float TShkaf;

        /// <summary>
        /// Tпомещ
        /// </summary>
        public float TPomesh;

        /// <summary>
        /// Tсреднее aккумуляторов
        /// </summary>
        public float Tasr;

        /// <summary>
        /// 20 аккумуляторов
        /// </summary>
        public float[] UaAkk = new float[20];

        /// <summary>
        /// 20 ТА
        /// </summary>
        public float[] TaAkk = new float[20];

        /// <summary>
        /// This constructor has no try/catch, so a read error propagates to the caller.
        /// </summary>
        public RecordJournaAnalogMeasure(byte[] data, int offset = 0)
        {
            int i = offset;
            RecorderNumber = Convert.GetDDWordInd(data, i);
            i += 8;

            ulong time = Convert.GetDDWordInd(data, i);
            TimeStamp = Convert.FromUnixTime(time);
            i += 8;

             Uab = Convert.GetFloatInd(data, i);
            i += 4;

             Iab = Convert.GetFloatInd(data, i);
            i += 4;

             TShkaf = Convert.GetFloatInd(data, i);
            i += 4;

             TPomesh = Convert.GetFloatInd(data, i);
            i += 4;

            Tasr = Convert.GetFloatInd(data, i);
            i += 4;
            
            for (int j = 0; j < UaAkk.Length; j++)
            {
                UaAkk[j] = Convert.GetFloatInd(data, i);
                i += 4;
            }

            for (int j = 0; j < TaAkk.Length; j++)
            {
                TaAkk[j] = Convert.GetFloatInd(data, i);
                i += 4;
            }
        }
        /// <summary>
        /// Stride between consecutive records of this type in a buffer.
        /// </summary>
        public const int COUNT_BYTE = 272;

    }
}
