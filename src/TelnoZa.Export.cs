/*
 * Part of TelnoZa that closes the serial port, sizes the spectrum point buffers, and turns the
 * current trace into the binary export layout and file. writeSccFile goes through exportToFile,
 * which hands the work to a new SCC_IMPORT, while exportToFileEband builds the layout itself: a
 * 64-byte header, then one signed byte per spectrum point, then one per compiled reference-line
 * point. The export reads the arrays that setSpectrumPoints allocates, so those must exist and
 * hold at least two points first. The scc helpers at the end rebuild 2- and 4-byte integers from
 * byte pairs in big- or little-endian order.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.IO.Ports;
using System.ComponentModel;
using System.Drawing;

namespace SpectrumAnalyzerControl
{
	public partial class TelnoZa : INotifyPropertyChanged
	{
		/// <summary>
		/// Logs and drains any unread input before closing, so the last received data shows up in
		/// the log; any exception here is logged and swallowed rather than passed to the caller.
		/// </summary>
		private void closePort(bool deletePort = true)
		{
			try
			{
				log("Port close sequence");
				if (_port != null)
				{
					log("CLOSING : " + _port.PortName + " : IN " + _port.BytesToRead + " OUT : " + _port.BytesToWrite);
					if (_port.BytesToRead > 0) log("IN BUFFER : " + _port.ReadExisting());
					_port.Close();
					_port.Dispose();
				}
			}
			catch (Exception exx)
			{
				log("Port close error : " + exx.ToString());
			}
		}

		private void setSpectrumPoints()
		{
			// Integer division truncates the count, e.g. start 100, end 1000, step 100 gives 900 /
			// 100 + 1 = 10 points; a zero step throws DivideByZeroException.
			parameters[SAParam.PointsCount] = (float)(((int)(float)parameters[SAParam.EndFrequency] - (int)(float)parameters[SAParam.StartFrequency])
											/ (int)(float)parameters[SAParam.FrequencyStep] + 1);

			// All four buffers are reallocated at the same length, so any accumulated min/max hold
			// data is discarded whenever the frequency settings change.
			spectrumPoints = new Point[Convert.ToInt32(parameters[SAParam.PointsCount])];
			unmodifiedSpectrumPoints = new Point[spectrumPoints.Length];
			minHoldSpectrumPoints = new Point[spectrumPoints.Length];
			maxHoldSpectrumPoints = new Point[spectrumPoints.Length];
			// A visible reference line is rebuilt through setMask so it stays in step with the new
			// point count.
			if (_refLine != null && _refLine.Visible)
			{
				setMask(true);
			}
		}

		public bool writeSccFile(string file, float markerFreq, float pibFreq, float pibBw)
		{
			try
			{
				// FileMode.Create overwrites an existing file.
				using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
				{
					byte[] b = exportToFile(markerFreq, pibFreq, pibBw);
					fs.Write(b, 0, b.Length);
				}
				return true;
			}
			catch (Exception exx)
			{
				// Failures, including those raised while building the bytes, end up here and are
				// reported only by the false return value and a console line.
				Console.WriteLine("write Scc ERROR : " + exx.Message);
			}
			return false;
		}

		public byte[] exportToFileSub3(float markerFreq, float pibFreq, float pibBw)
		{
			return null;
		}

		public byte[] exportToFileEband(float markerFreq, float pibFreq, float pibBw)
		{
			#region  получение и расчёт исходных данных
			//точка начала спектра
			int startPointFreq = (int)StartFrequency;
			//проверяем точку начала спектра на "ступеньку"
			int firstPoint = 0;
			// Example: points at X = 0, 1000, 3500 give a first gap of 1000, so the export starts
			// at 1000 and skips index 0.
			if ((spectrumPoints[1].X - spectrumPoints[0].X) < 2500)
			{
				startPointFreq = spectrumPoints[1].X;
				firstPoint = 1;
			}
			//точка конца спектра
			int endPointFreq = (int)EndFrequency;
			//проверяем точку конца спектра на "ступеньку"
			if ((spectrumPoints[spectrumPoints.Length - 1].X - spectrumPoints[spectrumPoints.Length - 2].X) < 2500)
				endPointFreq = spectrumPoints[spectrumPoints.Length - 2].X;

			// Assumes a fixed 2500 spacing between points, e.g. start 1000 and end 11000 give
			// 10000 / 2500 + 1 = 5 points.
			int countSpectrumPoints = ((endPointFreq - startPointFreq) / 2500 + 1); // количество точек спектра
				
			int complCount = 0; // колличество точек 'комплиментарных линий'
			if (_refLine != null && _refLine.CompiledPoints.Length > 0)
				complCount = _refLine.CompiledPoints.Length;
			#endregion

			// Header bytes that no branch writes keep the array default of zero.
			byte[] res = new byte[64 + countSpectrumPoints + complCount];
			#region Start and end freq
			uint sf = (uint)(Convert.ToInt32(StartFrequency) / 1000);
			// Multi-byte header fields are stored low byte first, with frequencies in thousands of
			// the trace's frequency unit.
			res[3] = (byte)((sf >> 24) & 0xFF);
			res[2] = (byte)((sf >> 16) & 0xFF);
			res[1] = (byte)((sf >> 8) & 0xFF);
			res[0] = (byte)(sf & 0xFF);

			uint ef = (uint)(Convert.ToInt32(EndFrequency) / 1000);
			res[7] = (byte)((ef >> 24) & 0xFF);
			res[6] = (byte)((ef >> 16) & 0xFF);
			res[5] = (byte)((ef >> 8) & 0xFF);
			res[4] = (byte)(ef & 0xFF);
			#endregion

			#region RBW
			uint span = (uint)(Convert.ToInt32(Span) / 1000);
			res[30] = (byte)(span & 0xFF);
			res[31] = (byte)((span >> 8) & 0xFF);
			#endregion
			
			#region file type
			res[8] = 0xAA;
			res[9] = 0xAA;
			#endregion

			// версия файла
			if (StartFrequency >= 70000000.0F)
			{
				res[10] = 0x55;
				res[11] = 0x55;
			}
			else
			{
				res[10] = 0xCC;
				res[11] = 0xCC;
			}
            
			#region marker freq
			// The marker is written only when no pib frequency is given; with a pib, the marker
			// flag bytes stay zero.
			if (!float.IsNaN(markerFreq) && float.IsNaN(pibFreq))
			{
				uint fm = (uint)(Convert.ToInt32(markerFreq) / 1000);
				res[15] = (byte)((fm >> 24) & 0xFF);
				res[14] = (byte)((fm >> 16) & 0xFF);
				res[13] = (byte)((fm >> 8) & 0xFF);
				res[12] = (byte)(fm & 0xFF);
				res[16] = 0x01;
				res[17] = 0x00;
			}
			else
			{
				res[16] = res[17] = 0x00;
			}
			#endregion

			#region samples count
			// количество усреднений
			if (HoldMode == ValueHoldMode.None)
			{
				short sc = 0;
				// Clamped so Convert.ToInt16 cannot overflow on large counts.
				if (HoldSampleCount > short.MaxValue)
					sc = short.MaxValue;
				else
					sc = Convert.ToInt16(HoldSampleCount);
				res[19] = (byte)((sc >> 8) & 0xFF);
				res[18] = (byte)(sc & 0xFF);                    
			}
			else if (SampleCount > 1)
			{
				// в новой спецификации: 
				// при включённом наложении нужно передавать его Количество (спецификация на eband)
				// если впервые дилеры к оригиналу с захвата(SA1.07.7) не добавили передачу поля для eband(при этом для SA1.07.1 /3 такая передача есть),
				// то в этом случае подставляем количестки отображаемых спектрог
				if (ActiveImport != null)
				{
					res[18] = (byte)ActiveImport.DrawNumber;
					res[19] = (byte)(0);
				}
				else
				{
					res[18] = (byte)avgStack.Count;
					res[19] = (byte)(0);
				}
			}

			#endregion // samples count

			#region HOLD_MAX(MIN)/AVG_OFF/AVG_2/AVG_4/AVG_8/AVG_16
			if (HoldMode == ValueHoldMode.None && monitor == null) // max hold
			{
				res[20] = 0x01;
			}
			else if (SampleCount > 1)
			{
				// Sample counts other than 2, 4, 8 or 16 leave byte 20 at its zero default.
				if (SampleCount == 2)
					res[20] = 0x03;
				else if (SampleCount == 4)
					res[20] = 0x04;
				else if (SampleCount == 8)
					res[20] = 0x05;
				else if (SampleCount == 16)
					res[20] = 0x06;
			}
			else
				res[20] = 0x00;
			#endregion

			#region atten
			res[21] = 0x00;
			#endregion 
			#region reference level
			res[23] = (byte)((RefOffset >> 8) & 0xFF);
			res[22] = (byte)(RefOffset & 0xFF);
			#endregion

			#region Amplitude minimum and maximum
			res[25] = (byte)((Convert.ToInt16(MinimumPower) >> 8) & 0xFF);
			res[24] = (byte)(Convert.ToInt16(MinimumPower) & 0xFF);
			res[27] = (byte)((Convert.ToInt16(MaximumPower) >> 8) & 0xFF);
			res[26] = (byte)(Convert.ToInt16(MaximumPower) & 0xFF);
			res[28] = res[29] = 0x00;
			#endregion

			#region pib band/freq
			if (!float.IsNaN(pibFreq))
			{
				uint pb = (uint)(Convert.ToInt32(pibBw) / 1000);
				res[35] = (byte)((pb >> 24) & 0xFF);
				res[34] = (byte)((pb >> 16) & 0xFF);
				res[33] = (byte)((pb >> 8) & 0xFF);
				res[32] = (byte)(pb & 0xFF);

				uint pf = (uint)(Convert.ToInt32(pibFreq) / 1000);
				res[39] = (byte)((pf >> 24) & 0xFF);
				res[38] = (byte)((pf >> 16) & 0xFF);
				res[37] = (byte)((pf >> 8) & 0xFF);
				res[36] = (byte)(pf & 0xFF);

			}
			#endregion
            
			#region refline and maresline bands
			if (complCount > 0)
			{
				uint compRefBeg = (uint)(Convert.ToInt32(_refLine.CompiledPoints[0].X) / 1000);
				res[43] = (byte)((compRefBeg >> 24) & 0xFF);
				res[42] = (byte)((compRefBeg >> 16) & 0xFF);
				res[41] = (byte)((compRefBeg >> 8) & 0xFF);
				res[40] = (byte)(compRefBeg & 0xFF);

				uint compRefEnd = (uint)(Convert.ToInt32(_refLine.CompiledPoints[_refLine.CompiledPoints.Length - 1].X) / 1000);
				res[47] = (byte)((compRefEnd >> 24) & 0xFF);
				res[46] = (byte)((compRefEnd >> 16) & 0xFF);
				res[45] = (byte)((compRefEnd >> 8) & 0xFF);
				res[44] = (byte)(compRefEnd & 0xFF);
			}
			#endregion
            
			#region file time
			
			DateTime currTime = DateTime.Now;
			// Stores local time with the year as an offset from 2000, one byte per field.
			res[52] = (byte)(currTime.Year - 2000);
			res[53] = (byte)currTime.Month;
			res[54] = (byte)currTime.Day;
			res[55] = (byte)currTime.Hour;
			res[56] = (byte)currTime.Minute;
			res[57] = (byte)currTime.Second;
			#endregion

			// A copy, so the overlay loop below does not write into the live trace.
			Point[] savedPoints = (Point[])spectrumPoints.Clone();
            #region overlay
			if (Overlay != null)
			{
				int c = 0;
				// The overlay replaces the mode and count bytes written earlier, with the curve
				// count clamped to short.MaxValue.
				res[20] = 0x01;
				short nc = Overlay.CurveCount > short.MaxValue ? short.MaxValue : (short)Overlay.CurveCount;
				res[19] = (byte)((nc >> 8) & 0xFF);
				res[18] = (byte)(nc & 0xFF);
				foreach (SCC_CompilerPoint p in Overlay.Overlay)
				{
					if (p.Freq >= StartFrequency && p.Freq <= EndFrequency && c < savedPoints.Length)
					{
						// Only overlay entries inside the current band are taken, each one's last
						// sample, and no more than the trace holds.
						savedPoints[c] = p.Points[p.Points.Length - 1];
						c++;
					}
				}
			}
			#endregion
            #region average
			if (SampleCount > 1 && avgStack.Count > 1)
			{
				// Averaging replaces any overlay result: each Y is the mean of the non-null stack
				// entries and the live point, e.g. stack Y values -50 and -60 with a live -40 give
				// -150 / 3 = -50, truncated toward zero.
				savedPoints = new Point[spectrumPoints.Length];
				for (int i = 0; i < savedPoints.Length; i++)
				{
					int count = 0;
					int d = 0;
					foreach (Point[] p in avgStack)
					{
						if (p != null)
						{
							count += 1;
							d += p[i].Y;
						}
					}
					savedPoints[i] = new Point(spectrumPoints[i].X, (d + spectrumPoints[i].Y) / (count + 1));
				}
			}
			
			// When no monitor is attached, max or min hold data replaces both the overlay and
			// averaged results; these hold arrays are read directly, not copied.
			if (monitor == null)
			{
				if (HoldMode == ValueHoldMode.None && !ImportedMode) // max hold
				{
					savedPoints = maxHoldSpectrumPoints;
				}

				else
					if (HoldMode == ValueHoldMode.MinHold)
					{
						savedPoints = minHoldSpectrumPoints;
					}
			}
			#endregion
			#region Points count and points data
			for (int i = 0; i < countSpectrumPoints; i++)
			{
				// The cast to sbyte wraps values outside -128..127; -90 is stored as 0xA6. The
				// firstPoint offset skips the leading step point found above.
				res[i + 64] = (byte)(sbyte)savedPoints[i + firstPoint].Y;
			}
            #endregion 
			#region Compliment line data
            if (complCount > 0)
			{
				// Limit levels are clamped to the display range before truncation.
				short levelMin = (short)MinimumPower;
				short levelMax = (short)MaximumPower;
				for (int i = 0; i < _refLine.CompiledPoints.Length; i++)
				{
					int level = _refLine.CompiledPoints[i].Y;

					if (level < levelMin) level = levelMin;
					else if (level > levelMax) level = levelMax;
					// Example: a level of -130 with a minimum of -120 is clamped to -120 and
					// stored as 0x88.
					res[i + 64 + countSpectrumPoints] = (byte)(sbyte)(level);
				}
			}
			#endregion 
			return res;
		}

		public byte[] exportToFile(float markerFreq, float pibFreq, float pibBw)
		{
			// A new SCC_IMPORT is built on each call, and the end frequency is passed truncated to
			// an int.
			SCC_IMPORT import = new SCC_IMPORT(this, pibFreq, pibBw);
			return import.exportToFile(markerFreq, pibFreq, pibBw, (int)EndFrequency);
		}

		public void clearImports()
		{
			// Resets the import state together, so the active index never points into a list that
			// is gone.
			_importedFiles = null;
			_activeFile = 0;
			_overlay = null;
		}

		private short sccIntToInt(int index, byte[] scc)
		{
			// The byte at index is the high byte, e.g. 0x01, 0x2C gives 300. Parsing base 16 into
			// Int16 reads "FFFF" as -1.
			return Convert.ToInt16((scc[index].ToString("X").PadLeft(2, '0') + scc[index + 1].ToString("X").PadLeft(2, '0')), 16);
		}

		private int sccIntToFreq(int index, byte[] scc)
		{
			// Same big-endian order as sccIntToInt, but widened to int, so 0xFF, 0xFF gives 65535.
			return Convert.ToInt32((scc[index].ToString("X").PadLeft(2, '0') + scc[index + 1].ToString("X").PadLeft(2, '0')), 16);
		}

		private uint sccInt32ToFreq(int index, byte[] scc)
		{
			// Little-endian four-byte read: the byte at index is the lowest, the byte at index + 3
			// the highest.
			return Convert.ToUInt32((scc[index+3].ToString("X").PadLeft(2, '0') + scc[index + 2].ToString("X").PadLeft(2, '0') + scc[index + 1].ToString("X").PadLeft(2, '0') + scc[index].ToString("X").PadLeft(2, '0')), 16);
		}


		private short ebandSccIntToInt(int index, byte[] scc)
		{
			// Little-endian counterpart of sccIntToInt: the byte at index + 1 is the high byte.
			return Convert.ToInt16((scc[index+1].ToString("X").PadLeft(2, '0') + scc[index].ToString("X").PadLeft(2, '0')), 16);
		}

		private ushort ebandSccUIntToUInt(int index, byte[] scc)
		{
			// Unsigned little-endian read, so 0xFF, 0xFF gives 65535 rather than -1.
			return Convert.ToUInt16((scc[index + 1].ToString("X").PadLeft(2, '0') + scc[index].ToString("X").PadLeft(2, '0')), 16);
		}
	}
}
