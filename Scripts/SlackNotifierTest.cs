/*
 * Sends a test game-created notification built from a hand-made game definition, after uploading a
 * conversation transcript and a generation log from local disk to blob storage under the mock game
 * ID. The uploads and the notification are awaited in order, so the notification goes out only
 * after both uploads finish.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Backend;

public class SlackNotifierTest : MonoBehaviour
{
    [ContextMenu("Test Slack Notification")]
    public async void TestSlackNotification()
    {
        string mockGameId = "game-test";
        
        // The generation time is set 55 minutes before now, so the mock reports a game generated
        // just under an hour ago.
        var mockGame = new AIGameDefinition
        {
            GameId = mockGameId,
            StoryBrief = new AIStoryBrief 
            { 
                StoryTitle = "Neon Echoes" 
            },
            GenerationInfo = new AILib.GameGenerationInfo
            {
                GeneratedAt = DateTime.Now.AddMinutes(-55),
                GeneratedBy = "Test User"
            },
            CoverImagePath = "game-D6512A/Cover Image/Chronos_Echo.jpg",
            CoverVideoPath = "game-D6512A/Cover Video/Chronos_Echo.mp4"
        };

        // Upload the actual conversation file from the user's Downloads folder
        string conversationPath = @"C:\Users\devuser\Downloads\ForgeConversation.txt";
        // ReadAllText throws if the file is absent, which ends the method before the notification
        // is sent; if only the second file is missing, the first upload has already happened.
        string conversationContent = File.ReadAllText(conversationPath);
        byte[] conversationBytes = Encoding.UTF8.GetBytes(conversationContent);

        await DreamFile.SaveDirectlyToBlob(conversationBytes, mockGameId + "/ForgeConversation.txt");

        // Upload the actual generation log from GenerationCache
        string generationLogPath = @"C:\Users\devuser\Desktop\Current project WIP\PelnoRo\GenerationCache\LastGameGenSummary.txt";
        string generationLogContent = File.ReadAllText(generationLogPath);
        byte[] generationLogBytes = Encoding.UTF8.GetBytes(generationLogContent);

        await DreamFile.SaveDirectlyToBlob(generationLogBytes, mockGameId + "/GenerationLog.txt");

        Debug.Log("[SlackNotifierTest] Sending test notification with mock data...");
        await SlackNotifier.SendGameCreatedNotification(mockGame);
        Debug.Log("[SlackNotifierTest] Test notification sent!");
    }
}
