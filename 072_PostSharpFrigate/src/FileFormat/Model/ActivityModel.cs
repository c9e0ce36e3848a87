using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System;

namespace PostSharp.Frigate.FileFormat.Model;

public readonly struct ActivityModel : IEquatable<ActivityModel>, IModel
{
    // This is the only field.
    internal readonly RecordAddress<ActivityRecord> Address;

    public bool Equals( ActivityModel other )
    {
        return this.Address.Rva == other.Address.Rva;
    }

    public override bool Equals( object? obj ) => obj != null && obj is ActivityModel other && this.Equals( other );

    public override int GetHashCode() => this.Address.Rva.GetHashCode();

    public static bool operator ==( ActivityModel a, ActivityModel b ) => a.Equals( b );

    public static bool operator !=( ActivityModel a, ActivityModel b ) => !a.Equals( b );

    public unsafe ActivityStatus Status => this.Address.Value->Status;

    public unsafe ActivityExecutionMode ExecutionMode => this.Address.Value->ExecutionMode;

    public unsafe float ExecutionTime => this.Address.Value->ExecutionTime;

    public unsafe DateTime Time => this.Address.Value->Time;

    internal unsafe ActivityRecord* Value => this.Address.Value;

    /// <summary>
    /// Gets the <see cref="ActivityKind"/> of an activity.
    /// </summary>
    public unsafe ActivityKind ActivityKind => this.Value->ActivityKind;

    public bool IsNull => this.Address.IsNull;

    /// <summary>
    /// Gets a <see cref="ActivityModel"/> that represents a null activity.
    /// </summary>
    public static ActivityModel Null => default;

    internal LogFilePage Page => this.Address.Page;

    internal ActivityModel( RecordAddress<ActivityRecord> address )
    {
        this.Address = address;
    }

    public override unsafe string ToString()
    {
        if ( this.IsNull )
        {
            return "null";
        }

        return this.ActivityKind + " " + this.Page.ReadString( this.Value->Description ) + " " + this.Address.ToString();
    }

    /// <summary>
    /// Gets the .NET managed thread id of this activity, or <c>null</c> if unknown.
    /// Equivalent to <see cref="Thread"/>.<see cref="ThreadModel.ManagedThreadId"/>.
    /// </summary>
    public int? ThreadId => this.Thread.IsNull ? null : this.Thread.ManagedThreadId;

    /// <summary>
    /// Gets the number of children of current activities.
    /// </summary>
    public unsafe int ChildCount => this.Address.Value->ChildrenCount;

    public unsafe ThreadModel Thread => this.Page.GetRecordAddress( this.Value->Thread ).ToModel();

    public unsafe ActivityModel Parent => this.Page.GetRecordAddress( this.Value->Parent ).ToModel();

    public unsafe ActivityModel FirstChild => this.Page.GetRecordAddress( this.Value->FirstChild ).ToModel();

    public unsafe ActivityModel LastChild => this.Page.GetRecordAddress( this.Value->LastChild ).ToModel();

    public unsafe ActivityModel NextSibling => this.Page.GetRecordAddress( this.Value->NextSibling ).ToModel();

    public unsafe ActivityModel PreviousSibling => this.Page.GetRecordAddress( this.Value->PreviousSibling ).ToModel();

    public unsafe StringModel Description => this.Page.GetRecordAddress( this.Value->Description ).ToModel();

    public unsafe StringModel Outcome => this.Page.GetRecordAddress( this.Value->Outcome ).ToModel();

    public unsafe StringModel TypeName => this.Page.GetRecordAddress( this.Value->SourceInfo.TypeName ).ToModel();

    public unsafe StringModel MethodName => this.Page.GetRecordAddress( this.Value->SourceInfo.MethodName ).ToModel();

    /// <summary>
    /// Gets the <see cref="WaitDependencyExtensionRecord"/> extension of the activity.
    /// </summary>
    public WaitDependencyModel WaitDependencyExtension => this.Address.Extensions.Find<WaitDependencyExtensionRecord>().ToModel();

    /// <summary>
    /// Gets the <see cref="ActivityCorrelationExtensionRecord"/> extension of the activity.
    /// </summary>
    public ActivityCorrelationExtensionModel ActivityCorrelationExtension => this.Address.Extensions.Find<ActivityCorrelationExtensionRecord>().ToModel();

    /// <summary>
    /// Gets the <see cref="AsyncActivitySegmentExtensionRecord"/> extension of the activity, when present.
    /// </summary>
    public AsyncActivitySegmentExtensionModel AsyncSegmentExtension => this.Address.Extensions.Find<AsyncActivitySegmentExtensionRecord>().ToModel();

    /// <summary>
    /// Gets the <see cref="AsyncActivityExtensionRecord"/> extension of the activity, when present.
    /// </summary>
    public AsyncActivityExtensionModel AsyncExtension => this.Address.Extensions.Find<AsyncActivityExtensionRecord>().ToModel();

    public unsafe ExceptionModel Exception
    {
        get
        {
            var extension = this.Address.Extensions.Find<ExceptionExtensionRecord>();

            if ( !extension.IsNull )
            {
                return new ExceptionModel( this.Address.Page.GetRecordAddress<ExceptionRecord>( extension.Value->Exception ) );
            }
            else
            {
                return ExceptionModel.Null;
            }
        }
    }

    public unsafe SourceInfoModel SourceInfo => new( this.Page, this.Value->SourceInfo );
    
    /// <summary>
    /// Gets the <see cref="ActivityModel"/> that contains the lifecycle events
    /// of the current <see cref="ActivityModel"/>.
    /// </summary>
    public ActivityModel LogicalActivity
    {
        get
        {
            if ( this.IsNull )
            {
                return Null;
            }
            else if ( this.ActivityKind.IsAsyncContextSegment() )
            {
                return this.AsyncSegmentExtension.LogicalActivity;
            }
            else
            {
                return this;
            }
        }
    }

    RecordAddress IModel.Address => this.Address;
    
    public long Id => this.Address.Rva;
}
