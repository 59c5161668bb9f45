/*
 * Parses one capture file's raw bytes into spectrum traces and registers them as imported files.
 * The layout is picked from fixed byte patterns. A pattern at bytes 8–11 selects the Eband header.
 * A pattern at bytes 0–1 selects a 128-byte header that is Sub3 or V2 depending on the frequency
 * range. Anything else is read as a V1 file with a 64-byte header. Each branch fills a shared set
 * of locals (range, step, point count, levels, trace mode, mask and timestamps), and a common loop
 * then decodes trace, mask and hold points from them. For names containing ".rsc", that loop
 * repeats per spectrum block, and each block becomes its own SCC_IMPORT named "name [n]". The
 * first import into an empty list switches the control into imported mode before the traces are
 * shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Threading;

namespace SpectrumAnalyzerControl
{
    public partial class TelnoZa:INotifyPropertyChanged
    {

        #region Interface Wrappers


        /// <summary>
        /// data is the whole file. creationTime is stored as the import's modification time and is
        /// also the duplicate key. When addToImports is false, the duplicate check and the list
        /// insert are both skipped. Returns null on a duplicate. Otherwise returns the last
        /// SCC_IMPORT built, which for a multi-trace file is its last block.
        /// </summary>
        public SCC_IMPORT importFromFile(String fileName, byte[] data, DateTime creationTime, String fullPath, bool addToImports)
        {

            // The sweep manager thread is (re)started before any parsing, even if the file later
            // turns out to be a duplicate or invalid. It is a background thread, so it does not
            // keep the process alive on exit.
            if (_sweepManagerThread == null || !_sweepManagerThread.IsAlive)
            {
                _sweepManagerThread = new Thread(sweepManager);
                _sweepManagerThread.Name = "Sweep Manager";
                _sweepManagerThread.IsBackground = true;
                _sweepManagerThread.Start();
            }

            SCC_IMPORT res = null;
            // No duplicate check is possible before the first import, because _importedFiles is
            // still null then.
            if (_importedFiles != null && addToImports)
            {
                foreach (SCC_IMPORT imp in _importedFiles)
                {
                    // A file counts as a duplicate only when both the name and the modification
                    // time match (a recording's traces are named "<name> [n]"). A re-saved file
                    // with the same name is imported again.
                    if ((imp.FileName == fileName || imp.FileName.StartsWith(fileName + " [")) && imp.DateModified == creationTime)
                    {
                        TemporaryMessage = new object[] { FormatTmpMsg("{0} already imported!", imp.FileName), 3000 };
                        // Returns null here without touching the list or any parse state.
                        return res;
                    }
                }
            }

            // The match is case-insensitive and looks anywhere in the name. This flag decides
            // whether the decode loop runs once or walks every block, and it also gates the
            // per-file trace-type reads.
            bool multipleSpectrumLines = fileName.ToLower().Contains(".rsc");

            log(String.Format("{0} contains multiple spectrum lines = {1}", fileName, multipleSpectrumLines));

            try
            {
                
                // RefOffset is zeroed for every import, before any header is read.
                RefOffset = 0;
                // These locals are filled by exactly one header branch and then read by the decode
                // loop. Any field a branch does not assign keeps the default given here.
                int step = 0, pointCount = 0, drawNumber = 0, maxDrawNumber = 0;

                SCCImportTrace traceMode = SCCImportTrace.Normal;
                Detector detector = Detector.AVG;
                float start = 0, stop = 0, maskStart = 0, maskEnd = 0, markerFreq = 0;
                DateTime termDate = DateTime.MinValue;
                DateTime fileDate = DateTime.MinValue;
                float pibF = Single.NaN, pibBw = Single.NaN;

                int minLevel = -20; //by default
                int maxLevel = -120; //by default
                int level = 0;
                int maskRefLevel = 0;

                bool isSub3 = false;  bool isEband=false;  bool isV2 = false;
                // Only the Eband, Sub3 and V2 branches assign overwriteRows, so a V1 overwrite
                // file is decoded as 192 bytes per column.
                int overwriteRows = 192;
                RBW rbw = RBW.RBW_300;
                VBW vbw = VBW.VBW_100;
                // headerLength stays 64 for V1 and Eband, and Sub3/V2 change it to 128.
                // extraHeaderLen is only set by Sub3/V2. totalTimeMs stays 0 unless Eband or a
                // Sub3/V2 recording sets it, and 0 turns off per-trace time spreading.
                int headerLength = 64, extraHeaderLen = 0, ptLna = 0, ptfrequency_att = 0, ptfrequency_gain = 0, totalTimeMs = 0;

                SpectrumFamily specFam = SpectrumFamily.V1;

                DateTime time_interval_start = DateTime.MinValue;
                Int32 drawCount = 0;
                // This table value is only a placeholder, because every branch overwrites
                // sweepStep with its own step.
                float sweepStep = FREQ_STEP[rbw];

                // The Eband pattern needs bytes 8 and 9 to be 170, and bytes 10–11 to be both 85
                // or both 204. It is tested before the pattern at bytes 0–1, so a file matching
                // both is read as Eband.
                if (data[8] == 170 && data[9] == 170
                    && ((data[10] == 85 && data[11] == 85) || (data[10] == 204 && data[11] == 204)))
                {
                        isEband = true;
                        RefOffset = 0;
                        // Eband and V1 multiply frequencies by 1000 after reading them. The
                        // Sub3/V2 branch uses the stored values unscaled.
                        start = sccInt32ToFreq(0, data) * 1000;
                        // Eband stores the span, not the stop, so the stop is start plus span.
                        float span = ebandSccUIntToUInt(30, data) * 1000f;

                        stop = start + span;
                        
                        level = 0;
                        // Each field read sits in its own try. A failed read is logged and the
                        // default stays, so one bad field does not reject the file.
                        try
                        {
                            level = ebandSccIntToInt(22, data);

                        }
                        catch
                        {
                            this.log("offset import error in file : " + fileName);
                        }
                        traceMode = SCCImportTrace.Normal;
                        maxDrawNumber = 0;

                        if (!multipleSpectrumLines)
                        {
                            try
                            {
                                // Eband trace-type codes in byte 20: 1 is MaxHold, 2 is Overwrite,
                                // and 3–6 are Average over 2, 4, 8 or 16 draws. Any other value
                                // leaves Normal. The byte is ignored for .rsc recordings.
                                int tType = data[20];

                                if (tType == 2)
                                {
                                    traceMode = SCCImportTrace.Overwrite;
                                }
                                else if (tType == 1)
                                {
                                    traceMode = SCCImportTrace.MaxHold;
                                }
                                else if (tType > 2 && tType < 7)
                                {
                                    traceMode = SCCImportTrace.Average;

                                    if (tType == 3)
                                    {
                                        maxDrawNumber = 2;
                                    }
                                    else if (tType == 4)
                                    {
                                        maxDrawNumber = 4;
                                    }
                                    else if (tType == 5)
                                    {
                                        maxDrawNumber = 8;
                                    }
                                    else if (tType == 6)
                                    {
                                        maxDrawNumber = 16;
                                    }
                                }
                            }
                            catch
                            {
                                this.log("Trace mode import error : " + fileName);
                            }
                        }

                        minLevel = -20;
                        maxLevel = -120;
                        try
                        {
                            minLevel = ebandSccIntToInt(24, data);
                            maxLevel = ebandSccIntToInt(26, data);
                        }
                        catch
                        {
                            this.log("Level import error: " + fileName);
                        }
                        // -1 means no marker. Byte 16 works as a flag: when it is nonzero a marker
                        // is read, and when it is zero the power-in-band fields are read instead
                        // (below).
                        markerFreq = -1;

                        if (data[16] > 0)
                        {
                            try
                            {
                                markerFreq = sccInt32ToFreq(12, data) * 1000;
                            }
                            catch
                            {
                                this.log("Marker freq import error : " + fileName);
                            }
                        }

                        drawNumber = ebandSccUIntToUInt(18, data);	 

                        termDate = DateTime.MinValue;
                        // The timestamp takes six bytes, one each for year (added to 2000), month,
                        // day, hour, minute and second. It is only used when the year byte is
                        // 1–98. No try surrounds this constructor, so an impossible date throws to
                        // the outer catch and the whole file is rejected.
                        if (data[52]>0 && data[52]<99)
                            termDate = new DateTime(data[52] + 2000, data[53], data[54], data[55], data[56], data[57]);

                        // This time is the base from which Eband recordings space their per-trace
                        // timestamps.
                        time_interval_start = termDate;

                        step = 2500;  //  equavalent frequency step for Eband isn't exact
                        // Point count is span/step + 1. A second point is added when the span is
                        // not a whole multiple of the step. Example: span 1,000,000 gives 400 + 1
                        // = 401 points; span 1,001,000 gives 400.4, so 401 + 1 = 402.
                        pointCount = (int)((stop - start) / step) + 1;

                        if (span / step > pointCount - 1)
                        {
                            pointCount = pointCount + 1;
                        }

                        // Power-in-band is kept only without a marker. A zero frequency sets both
                        // values back to NaN, so later code can treat NaN as absent.
                        pibF = pibBw = float.NaN;
                        if (data[16] == 0)
                        {
                            pibF = sccInt32ToFreq(36, data) * 1000;
                            pibBw = sccInt32ToFreq(32, data) * 1000;
                            if (pibF == 0)
                            {
                                pibF = pibBw = float.NaN;
                            }
                        }
                        // maskStart and maskEnd must both be nonzero for the mask decode further
                        // down to run.
                        maskStart = sccInt32ToFreq(40, data) * 1000;
                        maskEnd = sccInt32ToFreq(44, data) * 1000;

                        // In overwrite mode this is the number of level bytes in each frequency
                        // column of the grid.
                        overwriteRows = ebandSccUIntToUInt(28, data);

                        maskRefLevel = ebandSccIntToInt(50, data);

                        // The stored value is scaled by 256 to get milliseconds. The decode loop
                        // spreads it across the blocks of an Eband recording.
                        totalTimeMs = ebandSccUIntToUInt(60, data) * 256;                        
                        byte[] scoreSetting = new byte[60];
						
						for (int i = 0; i < 60; i += 4)
                        {
                            for (int y = 3; y > -1; y--)
                            {
                                Console.WriteLine("0x" + Convert.ToString(data[i + y], 16).PadLeft(2, '0') + ", ");
                                scoreSetting[i + 3 - y] = data[i + y];
                            }
                        }
                        int scoresum = 0;
                        for(int i=0; i < 60; i++){
						    scoresum += data[i];
						}
						Console.WriteLine(scoresum);

						ebandSccUIntToUInt(62, data);
                        // The multi-trace loop and the last-point fix compare this Family string,
                        // not specFam, so the two must stay in step.
                        Family = SpectrumFamily.Eband.ToString();
                        specFam = SpectrumFamily.Eband;

                        // Eband uses a fixed RBW and VBW and no header bits, and it uses the fixed
                        // 2500 step as the sweep step.
                        rbw = RBW.RBW_10000;
                        vbw = VBW.VBW_100;
                        sweepStep = step;
                }
                else if (data[0] == 170 && data[1] == 85)
                {
                    // The extra header length is only accepted in the range 1–128, and any other
                    // value leaves 0. Trace data then starts at 128 plus this amount.
                    int extraLength = ebandSccIntToInt(2, data);
                    if (extraLength != 0 && extraLength > 0 && extraLength < 129)
                    {
                        extraHeaderLen = extraLength;
                    }
                    headerLength = 128;
                    RefOffset = 0;
                    // Unlike Eband and V1, start and stop are used as stored, with no ×1000.
                    start = sccInt32ToFreq(4, data);
                    stop = sccInt32ToFreq(8, data);

                    // For .rsc recordings, the same offset is read again as drawCount, the number
                    // of trace blocks.
                    drawNumber = ebandSccUIntToUInt(22, data);
                    Console.WriteLine("drawNumber: " + drawNumber.ToString());

                    markerFreq = -1;
                    try
                    {
                        markerFreq = sccInt32ToFreq(24, data);
                        Console.WriteLine("markerFreq: " + markerFreq.ToString());
                    }
                    catch
                    {
                        this.log("Marker freq import error : " + fileName);
                    }

                    pibF = pibBw = float.NaN;
                    // This layout reads power-in-band without any flag. A zero frequency still
                    // sets both values to NaN.
                    pibF = sccInt32ToFreq(32, data);
                    Console.WriteLine("pibF: " + pibF.ToString());
                    pibBw = sccInt32ToFreq(28, data);
                    if (pibF == 0)
                    {
                        pibF = pibBw = float.NaN;
                    }
                    Console.WriteLine("pibBw: " + pibBw.ToString());


                    // The stored point count is used as is here. Overwrite files rebuild it later
                    // from the span and step.
                    pointCount = (int)sccInt32ToFreq(44, data);

                    // These are the low and high nibbles of byte 48 and the low nibble of byte 49.
                    // Together they form the 12-bit step decoded next.
                    byte scnbyte0 = (byte)(data[48] & 0x0F);
                    byte scnbyte1 = (byte)((data[48] >> 4) & 0x0F);
                    byte scnbyte2 = (byte)(data[49] & 0x0F);

                    // The step is a 12-bit value built from three nibbles, with the low nibble of
                    // byte 49 as the most significant. Example: byte 48 = 0x34 and byte 49 = 0x01
                    // give nibbles 1,3,4, so hex "134" = 308.
                    step = Convert.ToInt32(scnbyte2.ToString("X") + scnbyte1.ToString("X") + scnbyte0.ToString("X"), 16);



                    maskStart = sccInt32ToFreq(36, data);
                    Console.WriteLine("maskStart: " + maskStart.ToString());
                    UInt32 ptcount = sccInt32ToFreq(40, data);
                    if (ptcount != 0)
                    {
                        // The mask end comes from the point count and not from a stored frequency.
                        // Example: 10 points with step 500 end at maskStart + 4500. A count of 0
                        // gives maskEnd 0, which turns mask decoding off later.
                        maskEnd = maskStart + (ptcount - 1) * step;
                    }
                    else
                    {
                        maskEnd = 0;
                    }
                    Console.WriteLine("maskEnd: " + maskEnd.ToString());

                    // Byte 49 also holds the detector in bits 4–5 (values 0–3, cast to Detector)
                    // and an LNA flag in bit 6, which is read in the Sub3/V2 branches below.
                    byte detectype = (byte)((data[49] >> 4) & 0x03);
                    detector = (Detector)detectype;
                    Console.WriteLine("detect: " + Convert.ToString(detectype, 16));

                    // The RBW code sits in the low three bits of byte 50. Codes 1–5 map to RBW_10
                    // up to RBW_1000, and 0, 6 and 7 keep the RBW_300 default. The value is a
                    // single hex digit, so comparing the strings is the same as comparing the
                    // numbers.
                    byte rbw1 = (byte)(data[50] & 0x07);
                    Console.WriteLine("rbw type: " + Convert.ToString(rbw1, 16));
                    if (Convert.ToString(rbw1, 16) == "5")
                    {
                        rbw = RBW.RBW_1000;
                    }
                    else if (Convert.ToString(rbw1, 16) == "4")
                    {
                        rbw = RBW.RBW_300;
                    }
                    else if (Convert.ToString(rbw1, 16) == "3")
                    {
                        rbw = RBW.RBW_100;
                    }
                    else if (Convert.ToString(rbw1, 16) == "2")
                    {
                        rbw = RBW.RBW_30;
                    }
                    else if (Convert.ToString(rbw1, 16) == "1")
                    {
                        rbw = RBW.RBW_10;
                    }
                    Console.WriteLine("rbw: " + rbw.ToString());

                    // The VBW code sits in bits 3–5 of byte 50. Codes 0–4 map to VBW_1 up to
                    // VBW_100, and 5–7 keep the VBW_100 default.
                    byte vbw1 = (byte)((data[50] >> 3) & 0x07);
                    Console.WriteLine("vbw type: " + Convert.ToString(vbw1, 16));

                    if (Convert.ToString(vbw1, 16) == "0")
                    {
                        vbw = VBW.VBW_1;
                    }
                    else if (Convert.ToString(vbw1, 16) == "1")
                    {
                        vbw = VBW.VBW_3;
                    }
                    else if (Convert.ToString(vbw1, 16) == "2")
                    {
                        vbw = VBW.VBW_10;
                    }
                    else if (Convert.ToString(vbw1, 16) == "3")
                    {
                        vbw = VBW.VBW_30;
                    }
                    else if (Convert.ToString(vbw1, 16) == "4")
                    {
                        vbw = VBW.VBW_100;
                    }
                    Console.WriteLine("vbw: " + vbw.ToString());

                    // This is read as an unsigned byte (0–255) and added to every mask point.
                    maskRefLevel = data[52];
                    Console.WriteLine("maskLevel: " + maskRefLevel.ToString());

                    // Bits 0 and 1 of byte 53 are decoded here but only go into the console
                    // output.
                    byte ac1 = (byte)(data[53] & 0x01);
                    byte ac2 = (byte)((data[53] >> 1) & 0x01);
                    Console.WriteLine("ac_rotation: " + Convert.ToString(ac2, 16));

                    termDate = DateTime.MinValue;
                    // Here, unlike in the Eband branch, an impossible date is swallowed and
                    // termDate stays MinValue.
                    if (data[54] > 0 && data[54] < 99)
                    {
                        try
                        {
                            termDate = new DateTime(data[54] + 2000, data[55], data[56], data[57], data[58], data[59]);
                            Console.WriteLine("fileTime: " + termDate.ToString());
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Sub3 recordings space their per-trace timestamps from this base.
                    time_interval_start = termDate;

                    // This second timestamp (bytes 60–65) is the time base that V2 recordings use.
                    fileDate = DateTime.MinValue;
                    if (data[60] > 0 && data[60] < 99)
                    {
                        try
                        {
                            fileDate = new DateTime(data[60] + 2000, data[61], data[62], data[63], data[64], data[65]);
                            Console.WriteLine("starttine: " + fileDate.ToString());
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // For .rsc files the value at offset 36 replaces the plain default totalTimeMs.
                    // It is later used as the total time in milliseconds, split across the traces.
                    if (multipleSpectrumLines)
                    {
                        totalTimeMs = (Int32)sccInt32ToFreq(36, data);
                    }
                    // This offset is subtracted from the min and max levels to form the control's
                    // base power range, and it also enters the trace clamping threshold.
                    level = 0;
                    try
                    {
                        level = ebandSccIntToInt(16, data);
                        Console.WriteLine("offset: " + level.ToString());
                    }
                    catch
                    {
                        this.log("offset import error in file : " + fileName);
                    }

                    minLevel = -20;
                    maxLevel = -120;

                    // A range from 300000 to 3000000 in file units, inclusive, selects Sub3, and
                    // everything else in this layout is V2. For example, start 400000 and stop
                    // 2500000 give Sub3, while stop 3500000 gives V2.
                    if (start >= 300000 && stop <= 3000000)//Freq Range
                    {
                        isSub3 = true;
						
						ptLna = (byte)((data[49] >> 6) & 0x01);
                        // These control fields are shared state, and they are the floor used to
                        // clamp decoded levels. Only the Sub3/V2 paths assign them here. V1 and
                        // Eband decoding compares against whatever values the fields already hold.
                        _basePowerMax = -20f;
                        _basePowerMin = -120f;
                        // The attenuation is a 5-bit value. Bits 0–2 of byte 51 are the high three
                        // bits, and bits 6–7 of byte 50 are the low two. Example: low bits 011 in
                        // byte 51 give 12, and top bits 10 in byte 50 give 2, so the attenuation
                        // is 14.
                        byte ptf_att0 = (byte)((data[51] & 0x07) << 2);
                        byte ptf_att1 = (byte)(((data[50] >> 6) & 0x03));
                        ptfrequency_att = (byte)(ptf_att0 | ptf_att1);
                        Console.WriteLine("f_att: " + ptfrequency_att.ToString());

                        // The gain is bits 3–7 of byte 51 minus 12, which gives −12 to 19. For
                        // example, 0x1F gives 31 − 12 = 19.
                        ptfrequency_gain = (byte)((data[51] >> 3 )& 0x1F) - 12;
                        Console.WriteLine("f_gain: " + ptfrequency_gain.ToString());

                        specFam = SpectrumFamily.Sub3;
                        Family = specFam.ToString();
                        sweepStep = step;
                        // For Sub3/V2, overwriteRows holds the point count. In overwrite mode it is used
                        // as the number of bytes per frequency column.
                        overwriteRows = pointCount;
                        try
                        {
                            // The stored min and max levels become base powers after the offset is
                            // subtracted. For example, minLevel −100 with level 5 gives
                            // _basePowerMin −105.
                            minLevel = ebandSccIntToInt(18, data);
                            Console.WriteLine("lMin: " + minLevel.ToString());
                            _basePowerMin = minLevel-level;
                            maxLevel = ebandSccIntToInt(20, data);
                            Console.WriteLine("lMax: " + maxLevel.ToString());
                            _basePowerMax = maxLevel-level;
						
                        }
                        catch
                        {
                            this.log("Level import error: " + fileName);
                        }
                        Console.WriteLine("[{0}][{1}][{2}][0][{3}][{4}][{5}]",Convert.ToString(detectype, 16),Convert.ToString(ac2, 16),Convert.ToString(Convert.ToUInt32(scnbyte0.ToString("X")+scnbyte1.ToString("X")+scnbyte2.ToString("X"), 16)),Convert.ToString(rbw1, 16),Convert.ToString(vbw1, 16),Convert.ToString(ac1, 16));
					}
					else//subv2
					{
						// V2 decodes the same bit fields as Sub3. Here _basePowerMin and
						// _basePowerMax are assigned only inside the try, with no −20/−120 preset
						// before it.
						isV2 = true;
						specFam = SpectrumFamily.V2;
						Family = specFam.ToString();
						sweepStep = step;
						overwriteRows = pointCount;
						try
						{
						    ptLna = (byte)((data[49] >> 6) & 0x01);
                            byte pt2f_att0 = (byte)((data[51] & 0x07) << 2);
                            byte pt2f_att1 = (byte)(((data[50] >> 6) & 0x03));
                            ptfrequency_att = (byte)(pt2f_att0 | pt2f_att1);
                            Console.WriteLine("f_att: " + ptfrequency_att.ToString());

                            ptfrequency_gain = (byte)((data[51] >> 3 )& 0x1F) - 12;

                            minLevel = ebandSccIntToInt(18, data);
                            Console.WriteLine("lMin: " + minLevel.ToString());
                            _basePowerMin = minLevel-level;
                            maxLevel = ebandSccIntToInt(20, data);
                            Console.WriteLine("lMax: " + maxLevel.ToString());
                            _basePowerMax = maxLevel-level;
						}
						catch
						{
							this.log("Level import error: " + fileName);
						}
					}

					// Recordings keep Normal mode, because the trace-type nibble below is only
					// read for single-trace files.
					traceMode = SCCImportTrace.Normal;

					if(multipleSpectrumLines)
					{
						// drawCount bounds the Sub3 and V2 block loops and divides totalTimeMs
						// into the per-trace interval.
						drawCount = ebandSccUIntToUInt(22, data); 
					}

					maxDrawNumber = 0;
					if (!multipleSpectrumLines)
					{
						try
						{	
							// The codes in the low nibble of byte 12 differ from the Eband and V1
							// codes. 2 is MaxHold, 3 is MinMaxHold, 4 is Overwrite, and 5–8 are
							// Average over 2, 4, 8 or 16 draws. Anything else leaves Normal.
							int tType = data[12]&0x0F;
							
							if(tType==2)
							{
								traceMode = SCCImportTrace.MaxHold;
							}
							else if(tType==3)
							{
								traceMode = SCCImportTrace.MinMaxHold;
							}
							else if(tType==4)
							{
								traceMode = SCCImportTrace.Overwrite;
							}
							else if(tType>4 && tType<9)
							{
								traceMode = SCCImportTrace.Average;

								if(tType==5)
								{
									maxDrawNumber = 2;
								}
								else if(tType==6)
								{
									maxDrawNumber = 4;									
								}
								else if(tType==7)
								{
									maxDrawNumber = 8;									
								}
								else if(tType==8)
								{
									maxDrawNumber = 16;									
								}
							}
							Console.WriteLine("trace:  "+traceMode.ToString()+", maxDrawNumber: "+maxDrawNumber.ToString());
						}
						catch
						{
							this.log("Trace mode import error : "+fileName);
						}
					}
				}
				else
				{
					// This fallback takes every file that matches neither byte pattern, and it
					// reads a 64-byte header.
					start = sccIntToFreq(0, data) * 1000f;
					stop = sccIntToFreq(2, data) * 1000f;
                    level = 0;
                    try
                    {
                        // Building the hex string only tests whether bytes 16 and 17 are exactly
                        // 0xF8 and 0x00. When they are, the offset stays 0.
                        if((data[16].ToString("X").PadLeft(2, '0').ToUpper()+data[17].ToString("X").PadLeft(2, '0').ToUpper()) != "F800")
                           level = sccIntToInt(16, data);
                        
                    }
                    catch
                    {
                        this.log("offset import error in file : " + fileName);
                    }

                    maxDrawNumber = 0;
					try
					{
						// V1 trace codes: 1 is MaxHold, 2 is Overwrite, and 3, 4, 5 and 8 are
						// Average over 2, 4, 8 and 16 draws. Codes 6 and 7 leave Normal. Unlike
						// Eband and Sub3/V2, the code is read for .rsc files too.
						int tType = sccIntToInt(14, data);

						if(tType==2)
						{
							traceMode = SCCImportTrace.Overwrite;
						}
						else if(tType==1)
						{
							traceMode = SCCImportTrace.MaxHold;
						}
						else if((tType>2 && tType<6)||(tType==8))
						{
							traceMode = SCCImportTrace.Average;

							if(tType==3)
							{
								maxDrawNumber = 2;
							}
							else if(tType==4)
							{
								maxDrawNumber = 4;

							}
							else if(tType==5)
							{
								maxDrawNumber = 8;
							}
							else if(tType==8)
							{
								maxDrawNumber = 16;
							}

						}
					}
					catch
					{
						this.log("Trace mode import error : "+fileName);
					}

					try
					{	
                        // The levels are used only when at least one of them is above -256.
                        // Otherwise minLevel becomes -120 and maxLevel becomes -20.
                        if (sccIntToInt(20, data) > -256 || sccIntToInt(22, data) > -256)
                        {
                            minLevel = sccIntToInt(20, data);
                            maxLevel = sccIntToInt(22, data);
                        }
                        else
                        {
                            minLevel = -120;
                            maxLevel = -20;
                        }
					}
					catch
					{
						this.log("Level import error: "+fileName);
					}

					markerFreq = -1;
                    
					try
					{	
                        markerFreq=sccIntToFreq(8, data)*1000f;
                        
					}
					catch
					{
						this.log("Marker freq import error : "+fileName);
					}

					termDate = DateTime.MinValue;

                    // The same six-byte date layout as the other branches is used here, starting
                    // at byte 40 and with no try around it.
                    if (data[40] > 0 && data[40] < 99)
                        termDate = new DateTime(data[40] + 2000, data[41], data[42], data[43], data[44], data[45]);

                    // Power-in-band is read only when bit 3 of byte 11 is set. Otherwise both
                    // values stay NaN.
                    if ((data[11] & 8) != 0)
					{
						pibF = sccIntToFreq(30, data)*1000f;
						pibBw = sccIntToFreq(28, data)*1000f;
					}

					maskStart = sccIntToFreq(32, data)*1000f;
                    maskEnd = sccIntToFreq(34, data) * 1000f;

					drawNumber = sccIntToFreq(12, data);
					// V1 uses a fixed step of 500 and a fixed RBW. vbw 0 is the enum's zero value.
					step = 500;
                    // The cast applies to the span before dividing. Example: a span of 1,000,000
                    // with step 500 gives 2000 + 1 = 2001 points.
                    pointCount = (int)(stop - start) / step + 1;
					specFam = SpectrumFamily.V1;
					Family = specFam.ToString();
					rbw = RBW.RBW_1000;
					vbw = 0;
					sweepStep = step;
				}

				// Every path sizes traceData to pointCount. Sub3/V2 overwrite first rebuilds
				// pointCount from the span, so minpt and maxpt below get the same length.
				Point[] traceData = new Point[0];
				
				if(traceMode == SCCImportTrace.Overwrite)
				{
                    if (specFam == SpectrumFamily.Sub3 || specFam ==SpectrumFamily.V2)
                    {
                        // For Sub3/V2 the value at offset 44 went into overwriteRows, so the point count
                        // is rebuilt from the span and step here.
                        pointCount = (int)(stop - start) / step + 1;
                        traceData = new Point[pointCount];

                    }
                    else
                    {
                        traceData = new Point[pointCount];
                    }
				}
				else
				{
					traceData = new Point[pointCount];
				}

				Point[] minpt = new Point[pointCount];
				Point[] maxpt = new Point[pointCount];

                Point[] mask = new Point[0];
				
				// V1 and Eband data starts straight after the 64-byte header. Sub3/V2 data starts
				// after 128 bytes plus the extra header.
				int dataStart = 64;

                if (specFam == SpectrumFamily.Sub3 || specFam == SpectrumFamily.V2)
                {
                    dataStart = extraHeaderLen + headerLength;
                }

                // traceCount is 1-based and names the block being decoded. The loop only ends
                // through a break: after one block for non-.rsc files, when too few bytes remain,
                // or when the Sub3/V2 block count runs out.
                int traceCount = 1;
				do
				{
                    if (traceMode == SCCImportTrace.Overwrite)
					{
						int rowsPerColumn = overwriteRows; 
						// Overwrite data is a grid: each column has rowsPerColumn bytes, one per
						// level row. columnCount is the number of columns; Sub3, V2 and Eband drop
						// the last one.
						int columnCount = (data.Length - dataStart) / rowsPerColumn;

						if (specFam == SpectrumFamily.Sub3 || specFam == SpectrumFamily.V2 || specFam == SpectrumFamily.Eband)
						{
							columnCount--;
						}
						
						// columnWidth is the frequency width one column covers. A column
						// closes once the trace frequency passes start + width × column number.
						int columnWidth = (int)((stop-start)/columnCount);
						
						// dB per level row: the level range spread over rowsPerColumn-16 rows.
						// Example: -20 - (-120) = 100 dB over 116 - 16 = 100 rows gives 1 dB per
						// row.
						float dbPerRow = ((float)maxLevel - (float)minLevel)/(rowsPerColumn-16);
						
                        // These starting values only apply to the first column, so its first hit
                        // sets both. Later columns restart at −20 and −120, so mint can only fall
                        // below −20 and maxt can only rise above −120 there.
                        float mint = 100f;
                        float maxt = -200f;
						
						// levelIndex is the row within the current column. nextPoint is the first
						// trace index the next column closure starts writing from.
						int levelIndex = 0;
						int nextPoint = 0;

						int column = 1;
						
						// maxHits is the largest byte value seen in the column. tracevalue is the
						// row level where it occurred, so the trace follows the most-hit level of
						// each column.
						int maxHits = 0;
						double tracevalue = 0;

						for (int i=dataStart; i<data.Length; i++)
						{
							// A column closes once all its rows are read. The current values are
							// written to points from nextPoint until a point's frequency passes
							// the column's right edge. That crossing point becomes nextPoint, so
							// the next column writes over it.
							if(levelIndex > rowsPerColumn-1)
							{
								// A column with only zero bytes has no hits, so the trace takes
								// maxt instead.
								if(maxHits==0)
								{
									tracevalue = maxt;
								}

								// Example: with start 0, step 500 and columnWidth 10,000, column 1
								// writes j = 0..21. It stops at j = 21 (10,500 > 10,000), and
								// column 2 starts from j = 21.
								for (int j=nextPoint; j<traceData.Length; j++)
								{
                                    int x = (int)start + j * step;

                                    minpt[j] = new Point(x, (int)mint);
                                    maxpt[j] = new Point(x, (int)maxt);
                                    traceData[j] = new Point(x, (int)tracevalue);
									
                                    if (start + j * step > start + columnWidth * column)
									{	
										nextPoint = j;
										break;
									}
								}
								column++;
								mint = -20;
								maxt = -120;
								
								levelIndex = 0;
								maxHits = 0;
								tracevalue = 0;
							}
							
							// On the file's last byte, every remaining point after nextPoint is
							// filled with the values gathered so far. This fill runs before that
							// byte is processed below.
							if (i == data.Length - 1)
							{
								if(maxHits==0)
								{
									tracevalue = maxt;
								}
								
								for (int j=1+nextPoint; j<traceData.Length; j++)
								{
                                    minpt[j] = new Point((int)start + j * step, (int)mint);
                                    maxpt[j] = new Point((int)start + j * step, (int)maxt);
                                    traceData[j] = new Point((int)start + j * step, (int)tracevalue);
								}

                                if ((Family == SpectrumFamily.V2.ToString()) || (Family == SpectrumFamily.Sub3.ToString()))
                                {
                                    // For Sub3/V2 the last point is moved to stop exactly, because
                                    // start + n × step rarely lands on it.
                                    if (traceData[traceData.Length - 1].X != stop)
                                    {
                                        traceData[traceData.Length - 1] = new Point((int)stop, traceData[traceData.Length - 1].Y);
                                    }
                                }
							}
							

							// Row 0 is maxLevel and each row is one dbPerRow lower. The value is
							// cut to int and then the offset is subtracted. For example, maxLevel
							// −20, dbPerRow 1, row 5 and level 0 give −25.
							float rowLevel = ( (int)(maxLevel - dbPerRow * levelIndex) - (float)level);
							
							// Zero bytes count as empty cells, so they change neither the hit
							// level nor the min and max.
							if(data[i]>0)
							{
								if(data[i] > maxHits)
								{
									maxHits = data[i];
									tracevalue = rowLevel;
								}
								if (rowLevel > maxt)
								{
									maxt = (int)rowLevel;
								}
								if (rowLevel < mint)
								{
									mint = (int)rowLevel;
								}
							}

							levelIndex++;
						}

					}
					else
					{
                        

                        // Once the data runs out, the points repeat the last decoded level. If
                        // nothing was decoded before that, they get −1.
                        int lastLevel = -1;
                        for (int i = 0; i < traceData.Length; i++)
                        {

                            // x steps up from start and is capped at stop. The last point is
                            // always placed exactly at stop.
                            int x = (int)start + step * i;

                            if (x > stop)
                            {
                                x = (int)(stop);
                            }
                            if (i == traceData.Length - 1)
                            {
                                x = (int)(stop);
                            }

                            if (i + dataStart < data.Length)
                            {
                                // V1 and Eband levels are signed bytes. Sub3 and V2 replace this
                                // with an unsigned read below.
                                int readInt = (sbyte)data[dataStart + i];
                                if (specFam == SpectrumFamily.Sub3)
                                {
                                    // Sub3 level is minus the byte, plus attenuation, minus gain.
                                    // The floor test also adds 20, 20 per LNA and the offset, but
                                    // the stored value leaves them out. Example: byte 80,
                                    // attenuation 10, gain 0, LNA 0, offset 0 give a test value of
                                    // −50 against −120, so −70 is stored.
                                    readInt = data[dataStart + i];
                                    if (readInt * -1 + ptfrequency_att - ptfrequency_gain + 20 + 20 * ptLna + level < this._basePowerMin)
                                    {
                                        readInt = (int)_basePowerMin;
                                    }
                                    else
                                    {
                                        readInt = readInt * -1 + ptfrequency_att - ptfrequency_gain;
                                        lastLevel = readInt;
                                    }
                                }
                                else if (specFam == SpectrumFamily.V2)
                                {
                                    // V2 uses the same formula and floor test as Sub3.
                                    readInt = data[dataStart + i];
                                    if (readInt * -1 + ptfrequency_att - ptfrequency_gain + 20 + 20 * ptLna + level < this._basePowerMin)
                                    {
                                        readInt = (int)_basePowerMin;
                                    }
                                    else
                                    {
                                        readInt = readInt * -1 + ptfrequency_att - ptfrequency_gain;
                                        lastLevel = readInt;
                                    }
                                }
                                else
                                {
                                    // lastLevel keeps the unclamped value, and only the stored
                                    // point is raised to the floor.
                                    lastLevel = readInt = readInt - level;

                                    if (readInt < this._basePowerMin)
                                        readInt = (int)_basePowerMin;
                                }
                                traceData[i] = new Point(x, readInt);

                            }
                            else
                            {
                                traceData[i] = new Point(x, lastLevel);
                            }
                        }

						// The mask is decoded only when both of its frequencies are nonzero.
						// Otherwise mask stays empty.
						if (maskStart != 0 && maskEnd != 0)
						{
							int dataMaskstart=0;
							
                            if (isEband)
                            {
                                // For Eband, Sub3 and V2, the mask follows the trace bytes
                                // directly. Example: span 1,000,000 with step 2500 puts it 401
                                // bytes after dataStart.
                                dataMaskstart = dataStart + (int)System.Math.Round((stop - start) / step) + 1;
                            }
                            else if (isSub3 | isV2)
                            {
                                dataMaskstart = dataStart + (int)System.Math.Round((stop - start) / step) + 1;
                            }
                            else
                            {
                                // For V1, the trace area is (span/1000 + 2) × 2 bytes, rounded up
                                // to the next multiple of 32. An exact multiple still gains a full
                                // 32. Example: span 1,000,000 gives 2004 bytes, plus 12 = 2016.
                                dataMaskstart = dataStart + ((int)(stop - start) / 1000 + 2) * 2 + (32 - ((int)(stop - start) / 1000 + 2) * 2 % 32);
                            }
							int tmpMaskStart = (int)maskStart;

							// One mask point is used per step across the mask range. For example,
							// a mask range of 5000 with step 500 gives 11 points.
							mask = new Point[(int)((maskEnd - maskStart) / step) + 1];
							
							if(maskStart+mask.Length*step!=maskEnd)
							{
								mask = new Point[mask.Length];
							}
							// A mask longer than the bytes left is cut to the bytes left.
							if(data.Length-dataMaskstart>0)
							{								
								mask = new Point[Math.Min(mask.Length, data.Length-dataMaskstart)];
								
								for(int i=0; i<mask.Length; i++)
								{
									// The V1/Eband mask point is a signed byte plus the reference
									// level. Sub3/V2 negate the unsigned byte instead, so byte 40
									// with reference 10 gives −30.
									int point = (sbyte)data[dataMaskstart + i]+maskRefLevel;
                                    if (specFam == SpectrumFamily.Sub3 || specFam == SpectrumFamily.V2)
                                    {
                                        point = (-1) * data[dataMaskstart + i] + maskRefLevel;
                                        mask[i] = new Point(tmpMaskStart + i * step, point);
                                    }
                                    else
                                    {
                                        mask[i] = new Point(tmpMaskStart + i * step, point);
                                    }

								}
							}
						}

                        if (specFam == SpectrumFamily.Sub3 || specFam == SpectrumFamily.V2)
                        {
                            // Hold files hold the trace, then max hold, then min hold, each
                            // pointCount bytes long after the headers. The file length is
                            // checked before reading.
                            if (traceMode == SCCImportTrace.MinMaxHold && data.Length >= pointCount * 3 + headerLength + extraHeaderLen)
                            {
                                // Max hold follows the trace block and min hold follows that.
                                // Sub3/V2 hold levels are only negated bytes, with no offset,
                                // attenuation or gain applied.
                                int minHoldIndex = pointCount * 2 + headerLength + extraHeaderLen;
                                int maxHoldIndex = pointCount * 1 + headerLength + extraHeaderLen;

                                // These hold arrays are control fields. They are only replaced
                                // when the file's mode is MinMaxHold or MaxHold, so other imports
                                // leave the earlier values in place.
                                minHoldSpectrumPoints = new Point[pointCount];

                                for (int i = 0; i < minHoldSpectrumPoints.Length; i++)
                                {

                                    int x = (int)start + step * (i);
                                    int y = (-1)*data[minHoldIndex + i];
                                    minHoldSpectrumPoints[i] = new Point(x, y);
                                    minpt[i] = new Point(x, y);
                                }

                                maxHoldSpectrumPoints = new Point[pointCount];

                                for (int i = 0; i < maxHoldSpectrumPoints.Length; i++)
                                {

                                    int x = (int)start + step * (i);
                                    int y = (-1)*data[maxHoldIndex + i];
                                    maxHoldSpectrumPoints[i] = new Point(x, y);
                                    maxpt[i] = new Point(x, y);
                                }
                            }
                            else if (traceMode == SCCImportTrace.MaxHold)
                            {
                                // MaxHold files keep a single block, so the max hold is read from
                                // the same bytes as the trace, starting right after the headers.
                                int maxHoldIndex = headerLength + extraHeaderLen;
                                maxHoldSpectrumPoints = new Point[pointCount];

                                for (int i = 0; i < maxHoldSpectrumPoints.Length; i++)
                                {
                                    int x = (int)start + step * (i);
                                    int y = (-1)*data[maxHoldIndex + i];
                                    // The last hold point is moved to stop, as with the trace.
                                    if (i == maxHoldSpectrumPoints.Length - 1 && x != (int)stop)
                                    {
                                        x = (int)stop;
                                    }
                                    maxHoldSpectrumPoints[i] = new Point(x, y);
                                    maxpt[i] = new Point(x, y);
                                }
                            }

                        }
                        else
                        {
                            if (traceMode == SCCImportTrace.MinMaxHold && data.Length >= pointCount * 3 + headerLength + extraHeaderLen)
                            {
                                int minHoldIndex = pointCount * 2 + headerLength + extraHeaderLen;
                                int maxHoldIndex = pointCount * 1 + headerLength + extraHeaderLen;

                                minHoldSpectrumPoints = new Point[pointCount];

                                for (int i = 0; i < minHoldSpectrumPoints.Length; i++)
                                {
                                    // This is the V1/Eband form: a signed byte minus the offset.
                                    // Past the end of the data, the point repeats the byte before
                                    // it and sits at stop.
                                    if (i + minHoldIndex < data.Length)
                                    {
                                        int x = (int)start + step * (i);
                                        int y = (sbyte)data[minHoldIndex + i] - level;
                                        minHoldSpectrumPoints[i] = new Point(x, y);
                                        minpt[i] = new Point(x, y);
                                    }
                                    else
                                    {
                                        int x = (int)stop;
                                        int y = (sbyte)data[minHoldIndex + i - 1] - level;
                                        minHoldSpectrumPoints[i] = new Point(x, y);
                                        minpt[i] = new Point(x, y);
                                    }
                                }

                                maxHoldSpectrumPoints = new Point[pointCount];

                                for (int i = 0; i < maxHoldSpectrumPoints.Length; i++)
                                {
                                    if (i + maxHoldIndex < data.Length)
                                    {
                                        int x = (int)start + step * (i);
                                        int y = (sbyte)data[maxHoldIndex + i] - level;
                                        maxHoldSpectrumPoints[i] = new Point(x, y);
                                        maxpt[i] = new Point(x, y);
                                    }
                                    else
                                    {
                                        int x = (int)stop;
                                        int y = (sbyte)data[maxHoldIndex + i - 1] - level;
                                        maxHoldSpectrumPoints[i] = new Point(x, y);
                                        maxpt[i] = new Point(x, y);
                                    }
                                }
                            }
                            else if (traceMode == SCCImportTrace.MaxHold)
                            {
                                // The MaxHold block starts after the headers. An index past the
                                // data takes the byte before it.
                                int maxHoldIndex = headerLength + extraHeaderLen;
                                maxHoldSpectrumPoints = new Point[pointCount];

                                for (int i = 0; i < pointCount; i++)
                                {
                                    int x = (int)start + step * (i);
                                    if (i == maxHoldSpectrumPoints.Length - 1 && x != (int)stop)
                                    {
                                        x = (int)stop;
                                    }
                                    if (i + maxHoldIndex < data.Length)
                                    {
                                        int y = (sbyte)data[maxHoldIndex + i] - level;
                                        maxHoldSpectrumPoints[i] = new Point(x, y);
                                        maxpt[i] = new Point(x, y);
                                    }
                                    else
                                    {
                                        int y = (sbyte)data[maxHoldIndex + i - 1] - level;
                                        maxHoldSpectrumPoints[i] = new Point(x, y);
                                        maxpt[i] = new Point(x, y);
                                    }
                                }
                            }

                        }

					}

					string filename = fileName;
				
					if(multipleSpectrumLines)
                    {
                        // The " [n]" suffix makes each block a separate entry, and it is what the
                        // duplicate check matches by prefix.
                        filename = String.Format("{0} [{1}]", fileName, traceCount);

                        if (Family == SpectrumFamily.Sub3.ToString())
                        {	
							// Sub3 blocks are spaced evenly: totalTimeMs / drawCount per block,
							// and block n is stamped at start + (n−1) × interval. Example: 60,000
							// ms over 10 draws gives block 3 at +12,000 ms. If drawCount is 0
							// while totalTimeMs is not, the division throws and the file is
							// reported invalid.
							int draw = (data.Length - headerLength) / pointCount - 2;
							draw = drawCount;
							if(totalTimeMs != 0)
							{
								int calc_single_drawnumber_time = totalTimeMs / draw;
								termDate = time_interval_start.AddMilliseconds(calc_single_drawnumber_time * (traceCount - 1));
								Console.WriteLine(termDate);
							}
							// The loop stops before building block drawCount+1, so Sub3 recordings
							// import exactly drawCount traces when the data is long enough.
							if (traceCount > draw)
							{
								break;
							}
						}
						else if(Family == SpectrumFamily.V2.ToString())
						{
							int draw = (data.Length - headerLength) / pointCount - 2;
							draw = drawCount;
                            if (totalTimeMs != 0)
                            {
                                int calc_single_drawnumber_time = totalTimeMs / draw;
                                // begin works out to fileDate, so V2 blocks are spaced from the
                                // second header timestamp rather than the first.
                                TimeSpan time_diff = time_interval_start - fileDate;
                                DateTime begin = time_interval_start - time_diff;
                                termDate = begin.AddMilliseconds(calc_single_drawnumber_time * (traceCount - 1));
                                Console.WriteLine(termDate);
                            }

							// In V2 recordings, the first block after drawCount traces becomes the
							// max hold and the second the min hold. Neither is imported as a trace:
							// the max hold goes on to the block after it, if the file holds one,
							// and the min hold ends the loop.
							if(traceCount>draw)
							{
								if(traceCount-draw==1)
								{
									maxHoldSpectrumPoints = traceData;
									// The max hold is only read on if the file holds at least one
									// more block past it. Otherwise the loop ends here.
									if (data.Length < dataStart + traceData.Length * 2)
										break;
									traceCount++;
									traceData = new Point[pointCount];
									// V2 blocks sit back to back, one pointCount-long block each
									// after the headers.
									dataStart = headerLength + extraHeaderLen + traceData.Length * (traceCount - 1);
									continue;
								}
								else if(traceCount-draw==2)
								{
									minHoldSpectrumPoints = traceData;
									break;
								}
							}
						}
						else if(Family == SpectrumFamily.Eband.ToString())
						{
							// Eband block count is (length − 64) / pointCount − 1, and the
							// interval is totalTimeMs / (blockCount − 1). Block n is stamped at (n
							// − 2) intervals from the start, so block 2 lands on the start time.
							int blockCount = (data.Length - headerLength) / pointCount - 1;
							int interval = totalTimeMs / (blockCount - 1);
							termDate = time_interval_start.AddMilliseconds(interval * (traceCount - 2));
						}
                        else if (traceCount > 1 && data[dataStart - 8] > 0 && data[dataStart - 8] < 99)
                        {
                            termDate = new DateTime(data[dataStart - 8] + 2000, data[dataStart - 7], data[dataStart - 6], data[dataStart - 5], data[dataStart - 4], data[dataStart - 3]);									                        
                        }
                        
					}
					
					bool firstImport = false;
					
					// On the first import into an empty list, the error is cleared and the overlay
					// is dropped unless the control was already in imported mode. close() is then
					// called and _detected is set, all before the trace is added below.
					if(_importedFiles==null&&addToImports)
					{
						_importedFiles = new List<SCC_IMPORT>();

						SAError = "";
						if(!_importedMode)
						{
							_overlay = null;
						}
						_importedMode = true;
						close();
						_detected = true;
						
						firstImport = true;
					}
					// Overwrite and hold modes store the min and max point arrays. Normal and
					// average modes use the other constructor, which takes the marker frequency
					// instead.
					if(traceMode == SCCImportTrace.Overwrite 
						|| traceMode == SCCImportTrace.MaxHold || traceMode == SCCImportTrace.MinMaxHold)
						
					{
						res = new SCC_IMPORT(filename, specFam, sweepStep, rbw, vbw, ptfrequency_att, ptfrequency_gain, ptLna, fullPath, creationTime, traceData, maxpt, minpt, level, drawNumber, maxDrawNumber, termDate, mask, pibF, pibBw, CurrentDevice, detector, traceMode, minLevel, maxLevel);
						if(addToImports)
						{
							
							_importedFiles.Add(res);
                        }
					}
					else
					{
						res = new SCC_IMPORT(filename, specFam, sweepStep, rbw, vbw, ptfrequency_att, ptfrequency_gain, ptLna, fullPath, creationTime, traceData, level, markerFreq, drawNumber, maxDrawNumber, termDate, mask, pibF, pibBw, traceMode, CurrentDevice, detector, minLevel, maxLevel);
						if(addToImports)
						{
							_importedFiles.Add(res);
						}
					}
					// This runs only after the first block of a first import. It clears the active
					// file and then filters from index 0, once the list holds the new entry.
					if(firstImport)
					{
                        _activeFile = -1;
						filterImportData(0);
					}
					
					if(!multipleSpectrumLines)
					{
						break;
					}
					
                    // In V1 recordings, every block after the first is preceded by a 24-byte run
                    // counting up from 110. The other families have no such run, and their blocks
                    // follow each other directly.
                    int lengthCommonParam = 24;

                    if (Family != SpectrumFamily.V1.ToString())
                    {
                        lengthCommonParam = 0;
                    }

                    // Another block is decoded only if the data can hold this block's length again
                    // plus the separator run. Example: V1 with 2001 points and dataStart 64 needs
                    // more than 4089 bytes.
                    if (data.Length > (dataStart + traceData.Length * 2 + lengthCommonParam - 1))    
                    {
						// This finds the first 110 after the current block. If none is found, the
						// index is −1, the marker check below reads outside the array, and the
						// file is reported invalid.
						int calInx = Array.IndexOf<byte>(data, (byte)110, dataStart + traceData.Length);
 
                        if (Family != SpectrumFamily.V1.ToString())
                        {
                            calInx = dataStart + traceData.Length;
                        }
                        else
                        {

                            // A wrong byte within the first 16 positions is logged and checking
                            // goes on. A wrong byte further in ends the check without a log.
                            // Neither case stops the import.
                            for (int i = calInx; i < calInx + lengthCommonParam; i++)
                            {
                                if (data[i] != 110 + (i - calInx))
                                {
									if(i-calInx>15)
									{
										break;
									}
                                    this.log(String.Format("BAD HEADER @ {0} Expected {1} received {2}", i, 110 + i - calInx, data[i]));
                                }
                            }
                        }

						traceCount++;
						traceData = new Point[pointCount];

                        // A V1 block's data starts right after its 24-byte separator.
                        dataStart = calInx + lengthCommonParam;

                        if (Family != SpectrumFamily.V1.ToString())				// eband
                        {
                            // Other families use a fixed stride: the headers plus pointCount bytes
                            // per earlier block.
                            dataStart = headerLength + extraHeaderLen + traceData.Length * (traceCount - 1);
                        }

                        
					}
					else
					{
						break;
					}
				}while(true);
                
            }
            catch(Exception e)
            {
                // Any exception ends the import. Blocks already added stay in _importedFiles, and
                // the method returns the last one built, or null if the failure came in the first
                // block.
                this.log("File error " + e.ToString());
                TemporaryMessage = new object[] { FormatTmpMsg("Invalid capture file {0}!", fileName), 3000 };
				return res;
            }
			
			return res;
        }

		public void setMask(SCRefLine line)
		{
            // The line is stored first, then the flag overload runs with both flags false.
            _refLine = line;
            setMask(false, false);
		}

        #endregion
    }
}
