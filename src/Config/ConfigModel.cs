using System;
namespace Config
{
	[Serializable]
	public class ConfigModel
	{
		public Match3Agent.RewardMode RewardMode;
	}
}
