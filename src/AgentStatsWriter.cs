/*
 * Records the final scores of the first TotalCount episodes of the Match3Agent on the same object.
 * When the last of those scores arrives, it writes a text report with the method label, the mean,
 * the standard deviation and every score. Scores that arrive after that are ignored, so each
 * component instance writes at most one report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[RequireComponent(typeof(Match3Agent))]
public class AgentStatsWriter : MonoBehaviour
{
    public string MethodName = "Q-Learning Conv5x5";
    public int TotalCount = 100;
 
    float Mean = 0;
    float StandradDeviation = 0;
    List<int> Scores;
    private void Awake()
    {
        var agent = GetComponent<Match3Agent>();
        agent.OnEpisodeEnded += OnEpisodeEnded;
        // TotalCount is read here in Awake, so later changes to it only affect the limit check,
        // not the initial capacity.
        Scores = new List<int>(TotalCount);
    }

    private void OnEpisodeEnded(int score)
    {
        if(Scores.Count < TotalCount)
        {
            Scores.Add(score);
            Debug.Log($"Episode Ended With Score: {score} - {Scores.Count}/{TotalCount}");

            // Count can equal TotalCount only once, because the add above is guarded by Count <
            // TotalCount.
            if(Scores.Count == TotalCount)
            {
                CalculateMetrics();
                if(!Directory.Exists("BotReport"))
                {
                    Directory.CreateDirectory("BotReport");
                }
                // The file name carries the current local time, so each run gets its own report
                // under a BotReport folder relative to the working directory.
                using (FileStream filestream = File.OpenWrite($@"BotReport/Report_{DateTime.Now.ToString("yyyy-MM-ddTHH_mm_ss")}.txt"))
                using (StreamWriter writer = new StreamWriter(filestream))
                {
                    writer.WriteLine("Method: " + MethodName);
                    writer.WriteLine();
                    writer.WriteLine($"Mean: {Mean}");
                    writer.WriteLine($"Standard Deviation: {StandradDeviation}");
                    writer.WriteLine("------");
                    writer.WriteLine("Scores:");
                    foreach(int s in Scores)
                    {
                        writer.WriteLine(s);
                    }
                    writer.WriteLine("------");
                    writer.WriteLine("End");
                    writer.Close();
                }
                Debug.Log("Monitoring Ended");
            }
        }
    }
    private void CalculateMetrics()
    {
        float sum = 0;
        for (int i = 0; i < Scores.Count; i++)
        {
            sum += Scores[i];
        }
        // Divides by the count, not count minus one; for scores 10, 20, 30 the mean is 20, the
        // squared deviations sum to 200, and 200 / 3 gives a root of about 8.16.
        Mean = sum / Scores.Count;
        sum = 0;
        for (int i = 0; i < Scores.Count; i++)
        {
            sum += (Scores[i] - Mean) * (Scores[i] - Mean);
        }
        StandradDeviation = (float)Math.Sqrt(sum / Scores.Count);
    }

}
