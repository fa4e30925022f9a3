/*
 * Entry point for the BepInEx plugin. Load prepares default resources, then initializes the stores
 * and starts the runtime components. The class also holds the player's rating state, which it
 * reads and writes under RatingRepository.Gate, and runs B30 image exports on the thread pool once
 * gameplay is idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace DorraVik;
[BepInPlugin("com.frozen.dorravik","DorraVik","1.2.1")]
public sealed class Plugin:BasePlugin
{
    internal static ManualLogSource Logger=null!;
    private static readonly object ExportGate=new();
    private static int _exportRequested;
    public static double PlayerRating;
    public static volatile bool FirstRatingReady;
    public static volatile bool OverlayManuallyHidden;
    public static volatile bool HasRatingDelta;
    public static string PlayerName="Player", RatingDeltaText="";
    /// <summary>
    /// Replaced and read under RatingDataGate; ExportB30Image copies only the reference.
    /// </summary>
    public static List<ChartRating> ChartRatings=[];
    public static DateTime RatingDeltaVisibleAt=DateTime.MinValue;
    internal static object RatingDataGate=>RatingRepository.Gate;
    public override void Load()
    {
        Logger=Log;
        var root=Path.Combine(Paths.ConfigPath,"DorraVik");
        try
        {
            // A failure here is only logged, and loading continues with whatever is already under
            // root.
            var installed=PackagedDefaults.Apply(root,Path.GetDirectoryName(GetType().Assembly.Location)!);
            if(installed!=null)Log.LogInfo(installed);
        }
        catch(Exception ex){Log.LogWarning("默认资源准备失败："+ex.Message);}
        // Must run before PlayHistoryStore.Initialize, whose file paths come from
        // AppearanceStore.Root.
        AppearanceStore.Initialize(root);
        PlayerName=AppearanceStore.Current.State.Name;
        SongInfoCache.LoadCatalog();
        PlayHistoryStore.Initialize();
        CollectibleArchive.Initialize();
        RatingRepository.Initialize();
        AppearanceHost.Start();
        AddComponent<RatingRuntime>();
        AddComponent<InGameRatingOverlay>();
        DesktopOverlay.Start(null);
        Log.LogInfo("DorraVik 1.2.1 独立运行核心已启动；使用游戏成绩只读接口。");
    }
    public static void SetRatingDelta(double before,double after)
    {
        lock(RatingDataGate)
        {var change=RatingDeltaEffect.FormatChange(before,after);
        // An empty change (equal or non-finite ratings) leaves any delta already shown untouched.
        if(change.Length==0)return;
        RatingDeltaText=change;
        // MinValue marks the new delta as not yet shown.
        RatingDeltaVisibleAt=DateTime.MinValue;
        HasRatingDelta=true;}
    }
    public static void ClearRatingDelta()
    {
        lock(RatingDataGate){HasRatingDelta=false;RatingDeltaText="";RatingDeltaVisibleAt=DateTime.MinValue;}
    }
    internal static void QueueExport()
    {
        // Only one export can be queued at a time; the finally block clears the flag after success
        // or failure, so a later request is accepted.
        if(Interlocked.CompareExchange(ref _exportRequested,1,0)!=0)return;
        if(PresentationState.Gameplay)Logger.LogInfo("[B30] 导出已排队，歌曲结束后生成图片。");
        ThreadPool.QueueUserWorkItem(_=>
        {
            try{PresentationState.WaitForIdle();ExportB30Image();}
            catch(Exception ex){Logger.LogError("B30 导出失败："+ex.Message);}
            finally{Volatile.Write(ref _exportRequested,0);}
        });
    }
    public static void ExportB30Image()
    {
        PresentationState.WaitForIdle();
        // Serializes direct calls with queued ones, so two exports never render at once.
        lock(ExportGate)
        {
            List<ChartRating> snapshot;
            string playerName;
            double playerRating;
            lock(RatingDataGate)
            {
                snapshot=ChartRatings;
                playerName=AppearanceStore.Current.State.Name;
                playerRating=PlayerRating;
            }
            var theme=AppearanceStore.Current;
            var directory=B30ExportFiles.ResolveDirectory(theme.ExportDirectory);
            Directory.CreateDirectory(directory);
            var includeJackets=theme.State.B30Jackets;
            var path=B30ExportFiles.CreatePath(directory,includeJackets);
            var exportedAt=DateTimeOffset.Now;
            // A false result becomes an IOException, which QueueExport logs as a failed export.
            if(!AppearanceRenderer.ExportB30Snapshot(path,playerName,playerRating,snapshot,includeJackets,exportedAt,theme))
                throw new IOException("图片写入未完成");
            Logger.LogInfo($"B30 已导出：{path}");
        }
    }
}
