using Shared.Sp;

namespace Shared.Storage.SQLite.Sequences
{
	public static class SequenceScripts
	{

		/// <summary>
		/// Schema script for sequence version 1.0.0.0.
		/// </summary>
		public static readonly string V1_0_0_0;

		static SequenceScripts()
		{
			V1_0_0_0 = ResourceHelper.GetStringResource("Sequences.Scripts.V1_0_0_0.sql");
		}

	}
}
