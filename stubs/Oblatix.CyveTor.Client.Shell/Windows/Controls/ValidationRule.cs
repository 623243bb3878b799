// Stand-in for WPF's System.Windows.Controls.ValidationRule (PresentationFramework, Windows only).
using System.Globalization;

namespace System.Windows.Controls
{
	public abstract class ValidationRule
	{
		public abstract ValidationResult Validate(object value, CultureInfo cultureInfo);
	}

	public class ValidationResult
	{
		public ValidationResult(bool isValid, object errorContent)
		{
			IsValid = isValid;
			ErrorContent = errorContent;
		}

		public bool IsValid { get; }

		public object ErrorContent { get; }
	}
}
