/*
 * Holds the settings for one background task type: exchange and queue names, delay and dead-letter
 * options, switches for execution and result saving, consumer count, retry and failure policies,
 * and lock lifetime. Every property has a setter except TaskName, which is fixed from TTask when
 * the instance is built.
 */
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Extensions;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

public sealed record BackgroundProcessSettings<TTask>
where TTask : BackgroundTask
{
	private readonly string _taskName;

	public BackgroundProcessSettings()
	{
		// Names start as empty strings rather than null, so an unset instance still has non-null
		// names.
		ExchangeName = new(string.Empty);
		QueueName = new(string.Empty);
		AdditionalQueueNames = Array.Empty<RabbitQueueName>();
		Delay = default;
		DeadLetterExchangeName = default;
		DeadLetterMessageExpiration = default;
		// Defaults leave the process inert: execution is off and ConsumersQuantity is zero until
		// configured.
		IsExecutionEnabled = false;
		IsSavingResultEnabled = false;
		ConsumersQuantity = 0;
		// By default a task fails after its first attempt.
		MaxAttemptsBeforeFail = 1;
		RetryPolicy = BackgroundTaskRetryPolicy.MoveToEnd;
		FailPolicy = BackgroundTaskFailPolicy.MoveToEnd;
		CriticalFailPolicy = BackgroundTaskCriticalFailPolicy.Ignore;
		LockLifetime = TimeSpan.FromSeconds(15);
		// Computed once per instance from the tag of the TTask type; TaskName only returns this
		// stored value.
		_taskName = typeof(TTask).GetTag();
	}

	public RabbitExchangeName ExchangeName { get; set; }

	public RabbitQueueName QueueName { get; set; }

	public IEnumerable<RabbitQueueName> AdditionalQueueNames { get; set; }

	public TimeSpan? Delay { get; set; }

	public RabbitExchangeName? DeadLetterExchangeName { get; set; }

	public TimeSpan DeadLetterMessageExpiration { get; set; }

	public bool IsExecutionEnabled { get; set; }

	public bool IsSavingResultEnabled { get; set; }

	public int ConsumersQuantity { get; set; }

	public int MaxAttemptsBeforeFail { get; set; }

	public BackgroundTaskRetryPolicy RetryPolicy { get; set; }

	public BackgroundTaskFailPolicy FailPolicy { get; set; }

	public BackgroundTaskCriticalFailPolicy CriticalFailPolicy { get; set; }

	public TimeSpan LockLifetime { get; set; }

	public string TaskName => _taskName;
}
