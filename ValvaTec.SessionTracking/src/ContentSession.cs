using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using ValvaTec.ProcessInsight;

namespace ValvaTec.SessionTracking;

public sealed class ContentSession : IEquatable<ContentSession>
{
    public string BackendId { get; }

    public ProcessInfo ProcessInfo { get; }

    public string ContentTitle { get; }

    public object SourceContent { get; }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public ContentSession(string backendId, ProcessInfo processInfo, string contentTitle, object sourceContent)
    {
        BackendId = backendId;
        ProcessInfo = processInfo;
        ContentTitle = contentTitle;
        SourceContent = sourceContent;
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public ContentSession Update(string backendId, ProcessInfo processInfo, string contentTitle, object sourceContent)
    {
        return new ContentSession(backendId, processInfo, contentTitle, sourceContent);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public ContentSession WithBackendId(string value)
    {
        return Update(value, ProcessInfo, ContentTitle, SourceContent);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public ContentSession WithProcessInfo(ProcessInfo value)
    {
        return Update(BackendId, value, ContentTitle, SourceContent);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public ContentSession WithContentTitle(string value)
    {
        return Update(BackendId, ProcessInfo, value, SourceContent);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public ContentSession WithSourceContent(object value)
    {
        return Update(BackendId, ProcessInfo, ContentTitle, value);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public override string ToString()
    {
        return new { BackendId, ProcessInfo, ContentTitle, SourceContent }.ToString();
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public Builder ToBuilder()
    {
        return new Builder
        {
            BackendId = BackendId,
            ProcessInfo = ProcessInfo,
            ContentTitle = ContentTitle,
            SourceContent = SourceContent
        };
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public void Deconstruct(out string backendId, out ProcessInfo processInfo, out string contentTitle, out object sourceContent)
    {
        backendId = BackendId;
        processInfo = ProcessInfo;
        contentTitle = ContentTitle;
        sourceContent = SourceContent;
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public override bool Equals(object obj)
    {
        return obj is ContentSession other && Equals(other);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public override int GetHashCode()
    {
        unchecked
        {
            return (((2085527896 * -1521134295
                      + EqualityComparer<string>.Default.GetHashCode(BackendId)) * -1521134295
                     + EqualityComparer<ProcessInfo>.Default.GetHashCode(ProcessInfo)) * -1521134295
                    + EqualityComparer<string>.Default.GetHashCode(ContentTitle)) * -1521134295
                   + EqualityComparer<object>.Default.GetHashCode(SourceContent);
        }
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public bool Equals(ContentSession other)
    {
        return ReferenceEquals(this, other)
               || other != null
               && BackendId == other.BackendId
               && EqualityComparer<ProcessInfo>.Default.Equals(ProcessInfo, other.ProcessInfo)
               && ContentTitle == other.ContentTitle
               && EqualityComparer<object>.Default.Equals(SourceContent, other.SourceContent);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public static bool operator ==(ContentSession left, ContentSession right)
    {
        return EqualityComparer<ContentSession>.Default.Equals(left, right);
    }

    [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
    public static bool operator !=(ContentSession left, ContentSession right)
    {
        return !(left == right);
    }

    public class Builder
    {
        [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public string BackendId { get; set; }

        [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ProcessInfo ProcessInfo { get; set; }

        [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public string ContentTitle { get; set; }

        [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public object SourceContent { get; set; }

        [GeneratedCode("Amadevus.RecordGenerator", "0.5.0.0")]
        public ContentSession ToImmutable()
        {
            return new ContentSession(BackendId, ProcessInfo, ContentTitle, SourceContent);
        }
    }
}
