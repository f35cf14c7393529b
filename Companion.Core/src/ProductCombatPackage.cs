/*
 * Turns a combat report into an anonymized, gzip-compressed JSON package with a hash-checked
 * request header, and rebuilds such a package from received bytes. Create and CreateWithHits
 * anonymize first, then CreateReport compresses the report and builds the request. Restore runs
 * the reverse path: it checks size and hash, decompresses, and re-validates. Hit chunks reuse the
 * same participant ID map, so chunk IDs line up with the report's IDs.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Companion.Core;

public sealed class ProductCombatPackage
{
    /// <summary>
    /// The uncompressed limit is 2,097,152 bytes and the compressed limit is 2,162,688. The UTF-8
    /// decoder throws on invalid bytes instead of substituting characters. _compressed is only
    /// handed out as a copy.
    /// </summary>
    public const int MaximumUncompressedBytes = 2 * 1024 * 1024; public const int MaximumCompressedBytes = MaximumUncompressedBytes + 65_536; static readonly UTF8Encoding Utf8 = new(false,true); readonly byte[] _compressed;
    public ProductCombatInit Request { get; }
    private ProductCombatPackage(ProductCombatInit request,byte[] compressed){Request=request;_compressed=compressed;}
    public byte[] CopyCompressedBytes()=>_compressed.ToArray();
    public static ProductCombatPackage Create(CombatReport report,Guid captureId,string generation,int? supersedesRevision=null){var(anonymized,_,character)=Anonymize(report);return CreateReport(anonymized,character,captureId,generation,supersedesRevision);}
    /// <summary>
    /// The snapshot is validated before anonymizing. The original-to-new ID map is passed on so the
    /// hit chunks are renamed the same way as the report.
    /// </summary>
    public static ProductCombatBundle CreateWithHits(CombatHitSnapshot snapshot,Guid captureId,string generation,int? supersedesRevision=null){ArgumentNullException.ThrowIfNull(snapshot);ProductCombatHitPackage.ValidateSnapshot(snapshot);var(anonymized,ids,character)=Anonymize(snapshot.Report);var package=CreateReport(anonymized,character,captureId,generation,supersedesRevision);return new ProductCombatBundle(package,ProductCombatHitPackage.CreateChunks(snapshot,package.Request,ids));}
    static(CombatReport Report,Dictionary<string,string> Ids,Guid Character)Anonymize(CombatReport report)
    {
 ArgumentNullException.ThrowIfNull(report);report.Validate();ContractJson.Require(!report.Synthetic,"PRODUCT_COMBAT_SYNTHETIC");
 // SingleOrDefault throws if more than one participant is marked as self, and a missing self or an
 // empty character ID fails the check.
 var self=report.Participants.SingleOrDefault(x=>x.IsSelf);ContractJson.Require(self?.CharacterId is {} charId&&charId!=Guid.Empty,"PRODUCT_COMBAT_SELF_REQUIRED");
 // New IDs follow ordinal order of the original IDs. For example, originals "b" and "a" become
 // "p002" and "p001".
 var participants=report.Participants.OrderBy(x=>x.ParticipantId,StringComparer.Ordinal).ToArray();var ids=participants.Select((participant,index)=>(participant.ParticipantId,ParticipantId(index))).ToDictionary(x=>x.Item1,x=>x.Item2,StringComparer.Ordinal);
 // The flag and skill arrays are copied so the anonymized report does not share those arrays with
 // the input.
 var copy=report with{Quality=report.Quality with{Flags=report.Quality.Flags.ToArray()}};
 copy=copy with{Participants=participants.Select((participant,index)=>participant with{ParticipantId=ParticipantId(index),CharacterId=participant.IsSelf?participant.CharacterId:null,DisplayLabel=participant.IsSelf?"本人":ParticipantLabel(index),JobCode=SafeJobCode(participant.JobCode),Skills=participant.Skills.ToArray()}).ToArray()};
 // Timeline buckets are renamed through the map. The finished copy is then checked with the same
 // rules that Restore applies.
 copy=copy with{Timeline=report.Timeline.Select(bucket=>bucket with{ParticipantId=ids[bucket.ParticipantId]}).ToArray()};ValidateReport(copy,self!.CharacterId!.Value);return(copy,ids,self.CharacterId!.Value);
    }
    /// <summary>
    /// The request ID is derived from the capture ID plus a key of encounter ID and revision. The
    /// revision is formatted with the invariant culture so the key does not depend on the locale.
    /// </summary>
    static ProductCombatPackage CreateReport(CombatReport report,Guid character,Guid captureId,string generation,int? supersedesRevision)
    {var(bytes,size)=Compress(report);var request=new ProductCombatInit(TaskEngine.StableId(captureId,$"combat:{report.EncounterId:D}:{report.Revision.ToString(CultureInfo.InvariantCulture)}"),generation,captureId,character,report.EncounterId,report.Revision,supersedesRevision,bytes.LongLength,size,Hash(bytes));request.Validate();return new(request,bytes);}
    /// <summary>
    /// The bytes are copied before hashing, so a later change to the caller's array cannot alter
    /// the stored data after it passes the hash check. Compress, which follows, rejects JSON over
    /// the uncompressed limit before gzipping.
    /// </summary>
    public static ProductCombatPackage Restore(ProductCombatInit request,byte[] compressed)
    {ArgumentNullException.ThrowIfNull(request);ArgumentNullException.ThrowIfNull(compressed);request.Validate();ContractJson.Require(compressed.Length==request.CompressedSize&&compressed.Length<=MaximumCompressedBytes,"PRODUCT_COMBAT_SIZE");var bytes=compressed.ToArray();ContractJson.Require(Hash(bytes)==request.Sha256,"PRODUCT_COMBAT_HASH");var report=Decompress<CombatReport>(bytes,request.UncompressedSize);ValidateReport(report,request.LocalCharacterId);ContractJson.Require(report.EncounterId==request.EncounterId&&report.Revision==request.Revision,"PRODUCT_COMBAT_REVISION");return new(request,bytes);}    internal static(byte[]Bytes,int Size)Compress<T>(T value){var json=JsonSerializer.SerializeToUtf8Bytes(value,ContractJson.Options);ContractJson.Require(json.Length<=MaximumUncompressedBytes,"PRODUCT_COMBAT_SIZE");using var output=new MemoryStream();using(var gzip=new GZipStream(output,CompressionLevel.Optimal,true))gzip.Write(json);return(output.ToArray(),json.Length);}
    /// <summary>
    /// Each chunk is checked against both the declared size and the maximum. If 1,000 bytes are
    /// declared, decompression fails on the chunk that pushes past 1,000, and again if fewer
    /// arrive.
    /// </summary>
    internal static T Decompress<T>(byte[] bytes,long uncompressedSize){using var input=new MemoryStream(bytes,false);using var gzip=new GZipStream(input,CompressionMode.Decompress);using var output=new MemoryStream();var buffer=new byte[32*1024];int read;while((read=gzip.Read(buffer))!=0){ContractJson.Require(output.Length+read<=uncompressedSize&&output.Length+read<=MaximumUncompressedBytes,"PRODUCT_COMBAT_EXPANSION");output.Write(buffer,0,read);}ContractJson.Require(output.Length==uncompressedSize,"PRODUCT_COMBAT_EXPANSION");return ContractJson.Deserialize<T>(Utf8.GetString(output.ToArray()),MaximumUncompressedBytes);}
    /// <summary>
    /// Every participant must carry exactly the ID and label its position produces. Only self may
    /// keep a character ID, and each job code must already pass the filter.
    /// </summary>
    static void ValidateReport(CombatReport report,Guid character){report.Validate();ContractJson.Require(!report.Synthetic&&report.DurationMs<=CombatStatistics.MaximumDurationMs&&report.Participants.Count(x=>x.IsSelf&&x.CharacterId==character)==1,"PRODUCT_COMBAT_SELF_REQUIRED");for(var index=0;index<report.Participants.Length;index++){var participant=report.Participants[index];ContractJson.Require(participant.ParticipantId==ParticipantId(index)&&participant.DisplayLabel==(participant.IsSelf?"本人":ParticipantLabel(index))&&(participant.IsSelf?participant.CharacterId==character:participant.CharacterId==null)&&participant.JobCode==SafeJobCode(participant.JobCode),"PRODUCT_COMBAT_PRIVATE_IDENTITY");}}
    /// <summary>
    /// Index 0 gives "p001" and index 11 gives "p012", and labels count from 1.
    /// </summary>
    static string ParticipantId(int index)=>"p"+(index+1).ToString("D3",CultureInfo.InvariantCulture);static string ParticipantLabel(int index)=>"参与者"+(index+1).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// "WAR_1" is kept, while an empty code, a code over 64 characters, or one containing a space
    /// becomes null.
    /// </summary>
    static string? SafeJobCode(string? code)=>code is {Length:>0}&&code.Length<=64&&code.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'_')?code:null;
    /// <summary>
    /// The hash is 64 lowercase hex characters, compared against the request's Sha256.
    /// </summary>
    internal static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
}
