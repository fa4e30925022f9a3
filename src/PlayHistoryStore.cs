/*
 * Keeps two in-memory views of play history, the recent plays per chart taken from a ledger and an
 * archive of the single best play per chart, and saves both as JSON in the background. Initialize
 * loads the best archive (falling back to its .bak copy) and the history file, merges any better
 * plays into the archive, and queues a save. Publish does the same merge for each new ledger
 * snapshot. Both views are replaced as whole dictionaries through Volatile writes, so View and
 * ArchivedBests read a complete map. QueueSave stores only the newest snapshot under DiskGate and
 * starts at most one thread-pool writer, which Flush can wait on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading;

namespace DorraVik;

internal static class PlayHistoryStore
{
    /// <summary>
    /// A snapshot of both maps and the root, taken when a save is queued; a newer one replaces an
    /// unwritten older one, so intermediate states can be skipped.
    /// </summary>
    sealed record PendingSave(
        Dictionary<DorraVik.Core.ChartId,PlayHistoryChart> Recent,
        Dictionary<DorraVik.Core.ChartId,DetailedPlay> Best,
        string Root);

    private static Dictionary<DorraVik.Core.ChartId,PlayHistoryChart> _current= [];
    private static readonly object DiskGate = new();
    private static PendingSave? _pending;
    private static string? _root;
    /// <summary>
    /// Copies the shared appearance options but writes compact output and omits properties that
    /// hold default values.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DiskJson=
        new(AppearanceStore.JsonOptions){WriteIndented=false,DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault};
    private static Dictionary<DorraVik.Core.ChartId,DetailedPlay> _best=[];
    /// <summary>
    /// Tick count before which RetrySave does nothing.
    /// </summary>
    private static long _nextRetry;
    private static string? _archiveError,_recentError;
    /// <summary>
    /// Cleared when a file could not be read at startup; a false flag keeps that file from being
    /// overwritten, so the unreadable data stays on disk.
    /// </summary>
    private static bool _bestWritable=true,_recentWritable=true;
    private static bool _writing;
    private static PlayHistoryLedger? _published;
    /// <summary>
    /// Starts at -1 so the first Publish never matches and is skipped.
    /// </summary>
    private static long _revision,_publishedRevision=-1;
    internal static long Revision=>Interlocked.Read(ref _revision);
    internal static string? LastSaveError=>_archiveError??_recentError;
    private static string FilePath=>Path.Combine(AppearanceStore.Root,"play-history.json");
    internal static IEnumerable<DetailedPlay> Enumerate(PlayHistoryChart? chart)
    {
        // Walks the linked list from Head; a null chart yields no plays.
        for(var node=chart?.Head;node!=null;node=node.Next)yield return node.Play;
    }
    private static IEnumerable<DetailedPlay> DiskRows(Dictionary<DorraVik.Core.ChartId,PlayHistoryChart> snapshot)
    {
        var count=0;
        foreach(var chart in snapshot.Values)foreach(var play in Enumerate(chart))
        {
            // At rows 0, 256, 512 and so on, enumeration pauses while gameplay is active, so a
            // long serialization yields to a song that starts mid-write.
            if((count++&255)==0)PresentationState.WaitForIdle();
            yield return play;
        }
    }
    internal static void Initialize()
    {
        // Waits up to 5000 ms for an earlier writer; if it is still running, the next line throws
        // rather than switching the root under it.
        Flush(5000);
        lock(DiskGate)if(_writing)throw new IOException("History writer is still active");
        _root=AppearanceStore.Root;_recentWritable=true;_bestWritable=true;_archiveError=null;_recentError=null;
        _published=null;_publishedRevision=-1;
        var best=new Dictionary<DorraVik.Core.ChartId,DetailedPlay>();
        var bestPath=Path.Combine(_root,"play-best.json");
        // Any failure reading the main file falls back to the .bak copy; if both fail, the archive
        // is marked unwritable and the main file's error is reported.
        if(File.Exists(bestPath)||File.Exists(bestPath+".bak"))
            try{best=ReadBest(bestPath);}
            catch(Exception ex)
            {
                try
                {
                    best=ReadBest(bestPath+".bak");
                    Plugin.Logger.LogWarning("[History] 已从备份恢复最佳记录");
                }
                catch
                {
                    _bestWritable=false;_archiveError=ex.Message;
                    Plugin.Logger.LogWarning("[History] 保留无法读取的最佳记录库："+ex.Message);
                }
            }
        Volatile.Write(ref _best,best);
        var ledger=new PlayHistoryLedger();
        try{if(File.Exists(FilePath))
            {
                // Only version 1 is accepted; on any failure the plays observed so far stay in the
                // ledger, but the file is marked unwritable.
                using var document=JsonDocument.Parse(RatingRepository.ReadSnapshotText(FilePath));
                if(document.RootElement.GetProperty("version").GetInt32()!=1)throw new InvalidDataException("Unsupported play history version");
                foreach(var element in document.RootElement.GetProperty("plays").EnumerateArray())
                    ledger.Observe(element.Deserialize<DetailedPlay>(AppearanceStore.JsonOptions));
            }}
        catch(Exception ex)
        {
            _recentWritable=false;_recentError=ex.Message;
            Plugin.Logger.LogWarning("[History] 保留无法读取的历史文件："+ex.Message);
        }
        var recent=ledger.Snapshot();
        // Plays from the loaded history that beat the archive are merged in; the following save
        // then writes them back.
        MergeBest(recent);
        Volatile.Write(ref _current,recent);
        System.Threading.Interlocked.Increment(ref _revision);
        QueueSave();
    }
    private static Dictionary<DorraVik.Core.ChartId,DetailedPlay> ReadBest(string path)
    {
        using var document=JsonDocument.Parse(RatingRepository.ReadSnapshotText(path));
        if(document.RootElement.GetProperty("version").GetInt32()!=1)throw new InvalidDataException("Unsupported best archive version");
        var best=new Dictionary<DorraVik.Core.ChartId,DetailedPlay>();
        foreach(var element in document.RootElement.GetProperty("plays").EnumerateArray())
        {
            // One null or invalid row rejects the whole file, which sends Initialize to the backup
            // rather than loading part of the archive.
            if(element.Deserialize<DetailedPlay>(AppearanceStore.JsonOptions) is not{} play||!play.Chart.IsValid)
                throw new InvalidDataException("Invalid archived chart");
            // old is null for a new chart; for duplicate rows IsBetter keeps the better one.
            best.TryGetValue(play.Chart,out var old);
            if(PlayHistoryLedger.IsBetter(play,old))best[play.Chart]=play;
        }
        return best;
    }
    /// <summary>
    /// Copy-on-write: a new dictionary is made only when some chart's best beats the archive, so
    /// readers holding the old map are not disturbed; if nothing improves, _best stays the same
    /// instance.
    /// </summary>
    private static void MergeBest(Dictionary<DorraVik.Core.ChartId,PlayHistoryChart> recent)
    {
        var best=Volatile.Read(ref _best);Dictionary<DorraVik.Core.ChartId,DetailedPlay>? mutable=null;
        foreach(var item in recent)
        {
            best.TryGetValue(item.Key,out var old);
            if(!PlayHistoryLedger.IsBetter(item.Value.Best,old))continue;
            mutable??=new(best);mutable[item.Key]=item.Value.Best;
        }
        if(mutable!=null)Volatile.Write(ref _best,mutable);
    }
    internal static void Publish(PlayHistoryLedger ledger)
    {
        // Skips the same ledger instance at an unchanged revision, avoiding a redundant snapshot
        // and save.
        if(ReferenceEquals(ledger,_published)&&ledger.Revision==_publishedRevision)return;
        _published=ledger;_publishedRevision=ledger.Revision;
        var snapshot=ledger.Snapshot();
        MergeBest(snapshot);
        Volatile.Write(ref _current,snapshot);
        System.Threading.Interlocked.Increment(ref _revision);
        QueueSave();
    }
    private static void QueueSave()
    {
        if(!_recentWritable&&!_bestWritable)return;
        lock(DiskGate)
        {
            // Overwrites any pending snapshot; a writer that is already running picks up the
            // newest one on its next pass.
            _pending=new PendingSave(Volatile.Read(ref _current),Volatile.Read(ref _best),_root!);
            if(_writing)return;
            _writing=true;
            System.Threading.ThreadPool.QueueUserWorkItem(_=>WritePending());
        }
    }
    internal static void RetrySave()
    {
        // Retries at most once every 5000 ms, and only while a save error is recorded.
        if(LastSaveError==null||Environment.TickCount64<_nextRetry)return;
        _nextRetry=Environment.TickCount64+5000;QueueSave();
    }
    private static void WritePending()
    {
        while(true)
        {
            PresentationState.WaitForIdle();
            PendingSave pending;
            // Taking the snapshot and clearing _writing share one lock, so a concurrent QueueSave
            // either hands its snapshot to this loop or starts a new writer; PulseAll wakes Flush.
            lock(DiskGate){pending=_pending!;_pending=null;if(pending==null){_writing=false;Monitor.PulseAll(DiskGate);break;}}
            if(_bestWritable)try
            {
                var bestPath=Path.Combine(pending.Root,"play-best.json");
                    var bestJson=JsonSerializer.Serialize(new{version=1,plays=pending.Best.Values},DiskJson);
                PresentationState.WaitForIdle();
                // The archive is rewritten only when its content differs from the new JSON.
                if(!File.Exists(bestPath)||RatingRepository.ReadSnapshotText(bestPath)!=bestJson)
                {
                    // The current file is copied to .bak only if it parses as a valid archive, so
                    // a corrupt main file never replaces the backup; parse errors are ignored,
                    // while I/O errors reach the outer catch.
                    if(File.Exists(bestPath))try
                    {
                        ReadBest(bestPath);
                        RatingRepository.AtomicWrite(bestPath+".bak",RatingRepository.ReadSnapshotText(bestPath));
                    }
                    catch(Exception ex) when(ex is JsonException or InvalidDataException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException){}
                    RatingRepository.AtomicWrite(bestPath,bestJson);
                }
                // Brings the backup up to the new content, so both copies end up identical.
                if(!File.Exists(bestPath+".bak")||RatingRepository.ReadSnapshotText(bestPath+".bak")!=bestJson)
                    RatingRepository.AtomicWrite(bestPath+".bak",bestJson);
                _archiveError=null;
            }
            catch(Exception ex){_archiveError=ex.Message;Plugin.Logger.LogWarning("[History] 最佳记录保存失败："+ex.Message);}
            if(_recentWritable)
            {
                try
                {
                    // DiskRows is enumerated lazily during serialization, pausing for gameplay
                    // every 256 rows.
                    var recentJson=JsonSerializer.Serialize(new{version=1,plays=DiskRows(pending.Recent)},DiskJson);
                    PresentationState.WaitForIdle();
                    RatingRepository.AtomicWrite(Path.Combine(pending.Root,"play-history.json"),recentJson);
                    _recentError=null;
                }
                catch(Exception ex){_recentError=ex.Message;Plugin.Logger.LogWarning("[History] 游玩详情保存失败："+ex.Message);}
            }
        }
    }
    /// <summary>
    /// Returns false if the writer is still busy at the deadline, otherwise true only when no save
    /// error remains; with 0 ms and an active writer it returns false at once.
    /// </summary>
    internal static bool Flush(int milliseconds)
    {
        var deadline=Environment.TickCount64+milliseconds;
        lock(DiskGate)
        {
            while(_writing)
            {
                var wait=(int)Math.Max(0,deadline-Environment.TickCount64);if(wait==0)return false;
                Monitor.Wait(DiskGate,wait);
            }
            return LastSaveError==null;
        }
    }
    internal static IEnumerable<DetailedPlay> ArchivedBests()=>Volatile.Read(ref _best).Values;
    internal static object View(string songId,string difficulty,int offset,AppearanceTheme theme)
    {
        var chart=new DorraVik.Core.ChartId(songId,difficulty);
        // Throws unless the chart id is valid and the song is known.
        if(!chart.IsValid||!StoryProgress.Known(songId))throw new InvalidDataException("该曲目暂无可用记录");
        Volatile.Read(ref _current).TryGetValue(chart,out var recent);
        Volatile.Read(ref _best).TryGetValue(chart,out var best);
        // Newest plays first; plays with the same timestamp are ordered by higher score.
        var ordered=Enumerate(recent).OrderByDescending(p=>p.Timestamp).ThenByDescending(p=>p.Score).ToArray();
        // Clamps the offset to the start of the last 30-row page: 65 plays give (64)/30*30 = 60,
        // so 100 becomes 60, while an empty list gives 0; an offset already in range is not
        // realigned.
        offset=Math.Clamp(offset,0,Math.Max(0,(ordered.Length-1)/30*30));
        // constant stays 0 when the chart has no constant, which makes each entry's rating null.
        RatingRepository.Constants.TryGetValue(chart.StorageKey,out var constant);
        ChartRating? chartRating;lock(RatingRepository.Gate)chartRating=Plugin.ChartRatings.FirstOrDefault(c=>c.SongId==songId&&c.Difficulty==difficulty);
        // detailed is true only when the judgement total is positive.
        object? Entry(DetailedPlay? p)=>p==null?null:new{play=p,judgements=p.Judgements,detailed=p.Judgements.Total>0,grade=ChartBadge.Grade(p.Score),
            rating=constant>0?DorraVik.Core.RatingPolicy.Evaluate(constant,p.Score,p.Dive):(double?)null};
        var baseName=SongInfoCache.GetBaseName(songId);
        return new{songId,difficulty,constant,name=SongLocalization.Title(songId,baseName,SongInfoCache.GetName(songId),theme.State.TitleLanguage),
            artist=SongInfoCache.GetArtist(songId),total=ordered.Length,offset,pageSize=30,revision=Revision,
            saveError=LastSaveError!=null,
            best=Entry(best),
            isBest=best!=null&&(chartRating==null||best.Score>=chartRating.Score),
            chartRating=chartRating==null?null:new{score=chartRating.Score,pace=chartRating.PaceValue,rating=chartRating.Rating,clear=chartRating.IsClear,fc=chartRating.IsFC,pm=chartRating.IsPM},
            difficulties=new[]{"Minimal","Evolved","Ultimate","Forbidden"}.Where(d=>RatingRepository.Constants.ContainsKey($"{songId}|{d}")).ToArray(),
            entries=ordered.Skip(offset).Take(30).Select(Entry).ToArray()};
    }
}
