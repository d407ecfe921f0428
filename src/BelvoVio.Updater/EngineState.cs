/*
 * Declares two immutable positional records. The first holds the updater engine's state: versions,
 * quarantine list, attempt phase, probation and timing counters. It can also carry a list of the
 * second, whose entries each describe a cloud rollback of one version.
 */
using System;
using System.Buffers;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.Server.Core;
using BelvoVio.Server.Installation;

namespace BelvoVio.Updater;

/// <summary>
/// Parameters after RollbackUsed are optional, so omitted ones become null, zero or false. Record
/// equality compares the array members by reference, and a with-expression copy shares those same
/// arrays.
/// </summary>
public sealed record EngineState(
    string RunningVersion,
    string HighestAdmittedVersion,
    string SecurityFloor,
    string PredecessorVersion,
    string PredecessorSha256,
    string[] QuarantinedVersions,
    Guid? AttemptId,
    string Phase,
    bool RollbackUsed,
    Guid? ProbationBootId = null,
    ulong ProbationStartedMilliseconds = 0,
    string HeldReason = null,
    ulong LastCheckMilliseconds = 0,
    ulong ProbationAccruedMilliseconds = 0,
    ulong UnackedAccruedMilliseconds = 0,
    int StablePid = 0,
    ulong StableSinceMilliseconds = 0,
    LiveWindow[] LiveWindows = null,
    EngineCloudRollback[] CloudRollbacks = null,
    bool CloudCausedRecovery = false,
    bool DrainHeld = false,
    ulong StableCreatedFileTime = 0,
    ServiceUpdateReport ServiceUpdate = null,
    DateTimeOffset? CloudTimeAnchorUtc = null,
    ulong CloudTimeAnchorAccruedMilliseconds = 0);

/// <summary>
/// Unlike EngineState's nullable ids, BootId is a non-nullable Guid, so it is never null, though it
/// may be Guid.Empty.
/// </summary>
public sealed record EngineCloudRollback(
    string Version,
    int Count,
    bool AutomaticReadmissionUsed,
    Guid BootId,
    ulong AtMilliseconds);
