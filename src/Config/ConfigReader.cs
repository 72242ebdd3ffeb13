/*
 * Loads config.json from the folder above the Unity data path in Awake and copies its reward mode
 * onto the required Match3Agent on the same object.
 */
using System.IO;
using UnityEngine;
namespace Config
{
	[RequireComponent(typeof(Match3Agent))]
	public class ConfigReader : MonoBehaviour
	{
		public ConfigModel configModel { get; private set; }
		private void Awake()
		{
			var filePath = Path.Combine(Application.dataPath, "../config.json");
			var fileText = File.ReadAllText(filePath);
			configModel = JsonUtility.FromJson<ConfigModel>(fileText);
			var agent = GetComponent<Match3Agent>();
			agent.rewardMode = configModel.RewardMode;

		}
	}
}
