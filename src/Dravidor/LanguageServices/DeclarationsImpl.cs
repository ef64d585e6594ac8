/*
 * Exposes an IUniversalDeclarationCollection as a package Declarations list. Index queries pass
 * straight through, and the collection can defer matching and commit decisions to the base class.
 */
using Dravidor.LanguageServices.Interfaces;

namespace Dravidor.LanguageServices
{
	class DeclarationsImpl : Microsoft.VisualStudio.Package.Declarations
	{
		public readonly IUniversalDeclarationCollection InnerCollection;

		public DeclarationsImpl(IUniversalDeclarationCollection inner)
		{
			InnerCollection = inner;
		}

		public override int GetCount()
		{
			return InnerCollection.Count;
		}

		public override string GetName(int index)
		{
			return InnerCollection.GetName(index);
		}

		public override int GetGlyph(int index)
		{
			return InnerCollection.GetGlyph(index);
		}

		public override string GetDisplayText(int index)
		{
			return InnerCollection.GetDisplayText(index);
		}

		public override string GetDescription(int index)
		{
			return InnerCollection.GetDescription(index);
		}

		/// <summary>
		/// A false result from TryGetBestMatch means the collection defers, and the base class's
		/// matching is used instead.
		/// </summary>
		public override void GetBestMatch(string value, out int index, out bool uniqueMatch)
		{
			if (!InnerCollection.TryGetBestMatch(value, out index, out uniqueMatch))
				base.GetBestMatch(value, out index, out uniqueMatch);
		}

		/// <summary>
		/// The inner collection is disposed before the base object.
		/// </summary>
		public override void Dispose()
		{
			InnerCollection.Dispose();
			base.Dispose();
		}

		public override bool IsCommitChar(string textSoFar, int selected, char commitCharacter)
		{
			// A null result means the collection has no opinion, so the base rule decides.
			var result = InnerCollection.IsCommitChar(textSoFar, selected, commitCharacter);
			if (result.HasValue)
				return result.Value;
			return base.IsCommitChar(textSoFar, selected, commitCharacter);
		}
	}
}
