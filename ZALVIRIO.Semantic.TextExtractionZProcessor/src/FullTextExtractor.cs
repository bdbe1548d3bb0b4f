using System;
using System.IO;
using System.IO.Compression;
using ZALVIRIO;
using ZALVIRIO.Core;

namespace ZALVIRIO.Semantic.Text.Extraction
{
    public static class FullTextExtractor
    {
		/// <summary>
		/// Tries to get a descriptive text of the entity by extracting it from the entity's file.
		/// </summary>
		/// <param name="entity">Entity in context</param>
		/// <param name="fullText">Descriptive text</param>
		/// <returns>True if text was found</returns>
		public static bool TryGetFullText(IEntity entity, out string fullText)
		{
			var gotText = false;
			fullText = string.Empty;
			if (entity != null && entity.ModelContext != null)
			{
				// We are indexing now:
				entity.IsFTIndexingRequired = false;
				// Exceptions are logged and swallowed, so the caller gets false with empty text
				// instead of an error.
				try
				{
					var fullName = entity.FullPath;
					if (string.IsNullOrEmpty(fullName))
						return false;

					var kind = entity.Kind;
					if (kind == "DalviRia.Kinds.WebPage")  // Do not index it
						return false;
					else
					{
						if (ZALVIRIO.Semantic.Processors.FullTextExtraction.FullTextExtractionProcessor
							.CanExtractFromKindStatic(kind, Path.GetExtension(fullName)))
						{
							// try to extract text for all other file types
							gotText = TryExtractTextFromFile(fullName, out fullText);
						}
						else
							return false;
					}
				}
				catch (Exception fte)
				{
					Log.Exception($"Exception during Full-Text operation extraction for \"{entity.Title}\" from \"{entity.ModelContext.Title}\"",
								 fte);
				}
			}
			return gotText;
		}
		public static bool TryExtractTextFromFile(string fullFileName, out string fullText)
		{
			bool result = false;
			fullText = string.Empty;
			
			var fileName = Path.GetFileName(fullFileName);
			// The temp path reuses only the file name, so two items with the same file name share
			// one temp file.
			var tempFileName = Path.Combine(Path.GetTempPath(), fileName);
			// Copy the input file to the temporay location so the IFilter implementation can open a file
			// handle with exclusive rights (it does that during its operation).
			// If we resort the the input file, a sharing violation exception or a file access expcetion is 
			// thrown when the input file is already open (at least when IFilter tries to get a handle with exclusive rights).
			bool isCopied = global::System.IO.FileInfoExtensions.CopyFileUsingAlphaFS(fullFileName, tempFileName);
			// The copy result is not checked; only the temp file's existence decides whether
			// extraction runs, so an older file with the same name in the temp folder would be
			// read.
			if (File.Exists(tempFileName))
			{
				using (FilterReader reader = new FilterReader(tempFileName))
				{
					if (reader.Init())
					{
						fullText = reader.ReadToEnd();
						// Empty extracted text counts as failure, even though the filter
						// initialised.
						if (fullText.Length > 0)
						{
							result = true;
						}
					}
				}
			}
			// The temp copy is deleted whether or not extraction succeeded, and even when the copy
			// step failed.
			File.Delete(tempFileName);
			return result;
		}
	}
}
