/*
 * Whitens dark border bands inside a rectangle of a single-channel 8-bit image, changing the image
 * in place. Rows are peeled from the top and bottom while more than half their pixels are black.
 * Then up to three columns on each side are peeled, judged only over the rows that are left.
 */
using OpenCvSharp;

namespace InterpreterLibrary.Interpreters
{
	internal static class Utils
	{
		/// <summary>
		/// Only an exact 0 counts as black, so gray values are treated as background.
		/// </summary>
		private static bool IsBlackPixel(byte pixelColor)
		{
			return pixelColor == 0;
		}
		public static void FuzzyTrim(Mat bitmap, Rect rectangle)
		{
			var topEdgeIndex = rectangle.Top;
			var bottomEdgeIndex = rectangle.Bottom;
			var indexer = bitmap.GetGenericIndexer<byte>();
			/// Trim vertical
			/// top
			for (var topEdgeScanIndex = rectangle.Top; topEdgeScanIndex < rectangle.Bottom; topEdgeScanIndex++)
			{
				// Ends at the first row that was not whitened. If every row is whitened, it ends
				// at the last row.
				topEdgeIndex = topEdgeScanIndex;
				var rowBlackPixelCount = 0;
				for (var x = rectangle.Left; x < rectangle.Right; x++)
				{
					if (IsBlackPixel(indexer[topEdgeScanIndex, x]))
						rowBlackPixelCount++;
				}
				// For example, a width of 100 with 51 black pixels gives 0.51, so the row is
				// whitened and the scan goes on. With 50 black pixels the ratio is 0.5 and the
				// scan stops.
				if ((double)rowBlackPixelCount / rectangle.Width <= 0.5) break;
				for (var x = rectangle.Left; x < rectangle.Right; x++)
				{
					indexer[topEdgeScanIndex, x] = 255;
				}
			}
			/// bottom
			for (var bottomEdgeScanIndex = rectangle.Bottom - 1; bottomEdgeScanIndex >= rectangle.Top; bottomEdgeScanIndex--)
			{
				// Exclusive bound: one past the lowest row kept. Rows whitened by the top pass now
				// count as white here.
				bottomEdgeIndex = bottomEdgeScanIndex + 1;
				var rowBlackPixelCount = 0;
				for (var x = rectangle.Left; x < rectangle.Right; x++)
				{
					if (IsBlackPixel(indexer[bottomEdgeScanIndex, x]))
						rowBlackPixelCount++;
				}
				if ((double)rowBlackPixelCount / rectangle.Width <= 0.5) break;
				for (var x = rectangle.Left; x < rectangle.Right; x++)
				{
					indexer[bottomEdgeScanIndex, x] = 255;
				}
			}
			/// Trim horizontal
			/// left
			for (var leftEdgeScanIndex = rectangle.Left; leftEdgeScanIndex < rectangle.Left + 3; leftEdgeScanIndex++)
			{
				var columnBlackPixelCount = 0;
				// Black pixels are counted only between the trimmed edges, but the count is
				// divided by the full rectangle height. Whitening still covers the full height.
				for (var y = topEdgeIndex; y < bottomEdgeIndex; y++)
				{
					if (IsBlackPixel(indexer[y, leftEdgeScanIndex]))
						columnBlackPixelCount++;
				}
				if ((double)columnBlackPixelCount / rectangle.Height <= 0.5) break;
				for (var y = rectangle.Top; y < rectangle.Bottom; y++)
				{
					indexer[y, leftEdgeScanIndex] = 255;
				}
			}
			/// right
			for (var rightEdgeScanIndex = rectangle.Right - 1; rightEdgeScanIndex >= rectangle.Right - 3; rightEdgeScanIndex--)
			{
				// Mirrors the left pass, with at most three columns taken from the right edge
				// inward.
				var columnBlackPixelCount = 0;
				for (var y = topEdgeIndex; y < bottomEdgeIndex; y++)
				{
					if (IsBlackPixel(indexer[y, rightEdgeScanIndex]))
						columnBlackPixelCount++;
				}
				if ((double)columnBlackPixelCount / rectangle.Height <= 0.5) break;
				for (var y = rectangle.Top; y < rectangle.Bottom; y++)
				{
					indexer[y, rightEdgeScanIndex] = 255;
				}
			}
		}
	}
}
