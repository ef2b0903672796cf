/*
 * Runs Tesseract OCR on a rectangular region of an OpenCV image and returns the trimmed text with
 * its mean confidence. The public methods crop the region, convert it to a Tesseract image, and
 * temporarily narrow the engine's allowed characters through TransientTesseractVariableSetter. The
 * setter then restores the earlier values when its using block ends. Each entry point locks the
 * engine instance, so calls that share one engine run one at a time, and their variable changes
 * don't mix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using InterpreterLibrary.Models;
using OpenCvSharp;
using OpenCvSharp.Blob;
using Tesseract;
using Rect = OpenCvSharp.Rect;

namespace InterpreterLibrary.Interpreters
{

	internal static class OcrExtensions
	{
		/// <summary>
		/// Digit-only recognition. Letters and punctuation are blacklisted and 0-9 whitelisted,
		/// then the region is read in single-word mode by the private overload, which also strips
		/// every space.
		/// </summary>
		internal static OcrResult ProcessNumericText(this TesseractEngine ocr, Mat source, Rect area)
		{
			lock (ocr)
			{
				// The crop is encoded to bytes and loaded as a Pix. The Pix holds only the cropped
				// area, so the OCR rectangle starts at (0,0) with the area's width and height.
				using (var region = source.SubMat(area))
				using (var tmp = Pix.LoadFromMemory(region.ToBytes()))
				{
					using (var setter = new TransientTesseractVariableSetter(ocr))
					{
						setter.Set(TessVariables.Blacklist, "!?@#$%&*()<>_-+=/:;,'\"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
						setter.Set(TessVariables.Whitelist, "0123456789");
						setter.Set(TessVariables.ClassifyBlnNumericMode, "1");
						// The int 1 binds to the double overload of Set, because the setter has no
						// int overload.
						setter.Set(TessVariables.TextordHeavyNr, 1);
						return ocr.ProcessText(tmp, new Tesseract.Rect(0, 0, area.Width, area.Height));
					}
				}
			}
		}
		/// <summary>
		/// General text recognition. Latin letters including æøå and digits are allowed, and the
		/// region is read as one line, so inner spaces are kept and only the ends are trimmed.
		/// </summary>
		internal static OcrResult ProcessText(this TesseractEngine ocr, Mat source, Rect area)
		{
			lock (ocr)
			{
				using (var region = source.SubMat(area))
				using (var tmp = Pix.LoadFromMemory(region.ToBytes()))
				{
					using (var setter = new TransientTesseractVariableSetter(ocr))
					{
						setter.Set(TessVariables.Blacklist, "!?@#$%&*()<>_-+=/:;,'\"");
						setter.Set(TessVariables.Whitelist, "ABCDEFGHIJKLMNOPQRSTUVWXYZÆØÅabcdefghijklmnopqrstuvwxyzæøå0123456789");
						setter.Set(TessVariables.ClassifyBlnNumericMode, "0");
						setter.Set(TessVariables.TextordHeavyNr, 1);
						// Monitor locks are reentrant, so taking the outer lock on the same engine
						// again does not block.
						lock(ocr) {
							using (var page = ocr.Process(tmp, new Tesseract.Rect(0, 0, area.Width, area.Height), PageSegMode.SingleLine)) {
								return new OcrResult { InterpretedText = page.GetText().Trim(), Confidence = page.GetMeanConfidence() };
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Treats the whole image as the region.
		/// </summary>
		internal static OcrResult ProcessText(this TesseractEngine ocr, Mat source)
		{
			return ocr.ProcessText(source, new Rect(0, 0, source.Width, source.Height));
		}

		/// <summary>
		/// Callers must already have set any variables. It only runs the page and reads its text
		/// and confidence.
		/// </summary>
		private static OcrResult ProcessText(this TesseractEngine ocr, Pix source, Tesseract.Rect area)
		{
			lock (ocr)
			{
				using (var page = ocr.Process(source, area, PageSegMode.SingleWord))
				{
					return new OcrResult
					{
						InterpretedText = page.GetText().Trim().Replace(" ",""),
						Confidence = page.GetMeanConfidence()
					};
				}
			}
		}

		private static class TessVariables
		{
			public static string Blacklist = "tessedit_char_blacklist";
			public static string Whitelist = "tessedit_char_whitelist";
			public static string TextordHeavyNr = "textord_heavy_nr";
			public static string ClassifyBlnNumericMode = "classify_bln_numeric_mode";
		}

		/// <summary>
		/// Allows setting Tesseract variables for a while.
		/// </summary>
		private class TransientTesseractVariableSetter : IDisposable
		{
			private readonly TesseractEngine _engine;
			private readonly IDictionary<string, string> _originalStrings;
			private readonly IDictionary<string, double> _originalDoubles;

			public TransientTesseractVariableSetter(TesseractEngine engine)
			{
				_engine = engine;
				_originalStrings = new Dictionary<string, string>();
				_originalDoubles = new Dictionary<string, double>();
			}

			/// <summary>
			/// Only the first value seen for a name is recorded, so several Sets on one name still
			/// restore the pre-setter value. If the engine cannot read the variable, nothing is
			/// recorded and the new value stays after Dispose.
			/// </summary>
			public void Set(string name, string value)
			{
				if (!_originalStrings.ContainsKey(name) && _engine.TryGetStringVariable(name,out var originalValue))
				{
					_originalStrings.Add(name, originalValue);
				}
				_engine.SetVariable(name, value);
			}
			public void Set(string name, double value)
			{
				if (!_originalDoubles.ContainsKey(name) && _engine.TryGetDoubleVariable(name, out var originalValue))
				{
					_originalDoubles.Add(name, originalValue);
				}
				_engine.SetVariable(name, value);
			}


			/// <summary>
			/// Writes back the recorded doubles first, then the recorded strings.
			/// </summary>
			public void Dispose()
			{
				foreach (var param in _originalDoubles)
				{
					_engine.SetVariable(param.Key, param.Value);
				}
				foreach (var param in _originalStrings)
				{
					_engine.SetVariable(param.Key, param.Value);
				}
			}
		}
	}
}
