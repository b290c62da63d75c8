/*
 * Validates a display name: null or blank input passes unchanged, names with characters outside
 * the allowed pattern fail with a localized error, and passing names are trimmed with whitespace
 * runs collapsed.
 */
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Profile
{
	public static class DisplayNameValidation
	{
		public static bool Validate(string name, out string parsedName, out ErrorMessage errorMessage)
		{
			// Blank input and failures both return the original, untrimmed name.
			parsedName = name;
			var trimmedName = name?.Trim();
			if (string.IsNullOrEmpty(trimmedName))
			{
				errorMessage = null;
				return true;
			}

			var regex = new Regex(@"^[\w\s-_.' ]*$");
			if (!regex.IsMatch(trimmedName))
			{
				errorMessage = new ErrorMessage(DisplayMessages.DisplayNameNoSpecialChar);
				return false;
			}

			parsedName = Regex.Replace(trimmedName, @"\s\s+", " ");
			errorMessage = null;
			return true;
		}
	}
}
