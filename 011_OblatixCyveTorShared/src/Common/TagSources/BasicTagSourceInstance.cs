namespace Oblatix.CyveTor.Common.TagSources
{
	public abstract class BasicTagSourceInstance
	{
		public int InstanceId { get; internal set; }

		protected internal ITagSourceCache TagSourceCache { get; internal set; }

		protected abstract void Update();

		public abstract void UpdateSettings(ITagSourceSettings settings);

		public void RunUpdate()
		{
			Update();
		}
	}
}
