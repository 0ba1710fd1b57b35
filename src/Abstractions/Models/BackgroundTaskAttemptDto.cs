/*
 * Tracks an attempt's timing and outcome in memory. Start stamps the UTC start time and remaining
 * count, and Complete later stamps the completion time and result.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using static Cyvatra.Libraries.CSharp.Extensions.LinqExtensions;
using System.ComponentModel.DataAnnotations;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

internal record struct BackgroundTaskAttemptDto
{
    internal DateTimeOffset StartDate { get; private set; }
    /// <summary>
    /// Stays at its default value until Complete runs.
    /// </summary>
    internal DateTimeOffset CompletionDate { get; private set; }

    internal bool IsSuccessful { get; private set; }
    internal int RemainingAttempts { get; private set; }

    internal static BackgroundTaskAttemptDto Start(int remainingAttempts) => new()
    {
        StartDate = DateTimeOffset.UtcNow,
        RemainingAttempts = remainingAttempts,
    };

    /// <summary>
    /// As a non-readonly struct method, this changes the value it is called on and returns a copy
    /// of it.
    /// </summary>
    internal BackgroundTaskAttemptDto Complete(bool isSuccessful)
    {
        CompletionDate = DateTimeOffset.UtcNow;
        IsSuccessful = isSuccessful;
        return this;
    }
}
