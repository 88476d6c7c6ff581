using System.Windows.Forms;

namespace Dazzle.Credentials
{
	using System;
	using System.Security;

	static class PasswordTextBoxHelper
	{
		const string signature = "\a\n\v\r";

		/// <summary>
		/// The text box only ever shows the repeating signature characters, while the real
		/// characters are kept in password.
		/// </summary>
		public static void PasswordTextChanged(TextBox textBox, SecureString password)
		{
			var oldSelectionStart = textBox.SelectionStart;

			// if the length difference between SecureString and underlying textbox is greaten then one than something went wrong. revert!

			if (Math.Abs(password.Length - textBox.TextLength) > 1)
			{
				textBox.Undo();
				return;
			}

			// check for empty textBox
			// if empty, clear SercureString
			if (textBox.Text.Length == 0)
			{
				password.Clear();
				return;
			}

			// check each letter in both strings until we find an index/letter that doesn't match
			var textEnumerator = textBox.Text.GetEnumerator();
			var signatureEnumerator = signature.GetEnumerator();
			int i;

			// The first position where the box no longer shows the signature pattern is where the
			// typed character sits.
			for (i = 0; i < textBox.Text.Length; i++)
			{
				textEnumerator.MoveNext();

				// move to to first letter no matter what
				if (!signatureEnumerator.MoveNext())
				{
					signatureEnumerator.Reset();
					signatureEnumerator.MoveNext();
				}

				// references don't match
				if (textEnumerator.Current != signatureEnumerator.Current)
				{
					break;
				}
			}

			// If the whole box still matches the pattern and is not longer, nothing was typed, so
			// there is nothing to change.
			if (i >= textBox.Text.Length && textBox.Text.Length >= password.Length)
				// check to make sure the only thing pressed was the right arrow key, or home. other keys would increment
				// TextBoxLength to a value greater than SecureString length, and the index variable would not be as large
				// as the TextBoxLength.
			{
				return;
			}

			// Note: from here on
			// 1) Index is where we stopped checking, and the change occured, where we add or remove text.
			//		this is either 1 letter deleted, 1 letter added or 1 letter replaced
			// 2) Test for added or deleted will be where the underlying char in TextBox is added or removed from SecureString


			// letter was added if TextBox is longer and SecureString shorter
			// letter was deleted if TextBox is shorter and SecureString longer
			// letter was typed over a selected one if both are as long
			var added = true;

			if (textBox.Text.Length <= password.Length)
			{
				added = false;
			}

			if (textBox.Text.Length == password.Length)
			{
				password.SetAt(i, textEnumerator.Current);
			}
			else if (added)
			{
				// After the loop the enumerator's current value is the newly typed character at
				// index i.
				password.InsertAt(i, textEnumerator.Current);
			}
			else
			{
				password.RemoveAt(i);
			}

			i = 0;

			signatureEnumerator.Reset();

			var newText = "";
			// The box is refilled with the signature pattern so the typed character never stays on
			// show.
			for (i = 0; i < textBox.Text.Length; i++)
			{
				if (!signatureEnumerator.MoveNext())
				{
					signatureEnumerator.Reset();
					signatureEnumerator.MoveNext();
				}
				newText = newText + signatureEnumerator.Current;
			}

			textBox.Text = newText;
			// set cursor to what it was before we changed text

			textBox.SelectionStart = oldSelectionStart;
		}

	}
}
