/*
 * Runs one background task through every registered handler that works with a TData accessor.
 * ExecuteAsync builds one accessor from the repository, awaits each handler in turn with the same
 * task and accessor, and combines their results with the + operator. ProcessAsync wraps each
 * handler call, so an exception is reported, logged and turned into a Fail result, and the
 * remaining handlers still run.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Executors;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Tools;
using Tallenix.Libraries.CSharp.Logging.Tools;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Executors;

internal sealed class DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>
: IBackgroundTaskExecutor<TTask>
where TTask : BackgroundTask
where TData : BackgroundTaskData
{
	private readonly BackgroundProcessSettings<TTask> _settings;
	private readonly IEnumerable<IBackgroundTaskWithAccessorHandler<TTask, TData>> _handlers;
	private readonly IBackgroundTaskDataRepository<TTask> _repository;
	private readonly ILogger<DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>> _logger;
	private readonly IBugReporter _reporter;
	private readonly string _tag = typeof(DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>).GetTag();

	public DefaultBackgroundTaskWithAccessorExecutor(
		BackgroundProcessSettings<TTask> settings,
		IEnumerable<IBackgroundTaskWithAccessorHandler<TTask, TData>> handlers,
		IBackgroundTaskDataRepository<TTask> repository,
		ILogger<DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>> logger,
		IBugReporter reporter)
	{
		_settings = settings;
		_handlers = handlers;
		_repository = repository;
		_logger = logger;
		_reporter = reporter;
	}

	async Task<BackgroundTaskResultContainer> IBackgroundTaskExecutor<TTask>
		.ExecuteAsync(TTask task)
	{
		// Starts as Success, so a task with no handlers counts as successful, and each handler's
		// result is added to it.
		BackgroundTaskResultContainer result = BackgroundTaskResultContainer.Success;
		// The using declaration disposes the returned object when ExecuteAsync returns.
		using var _ = _logger.LogOperationDebug(
			"Executing background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {BackgroundTaskDataType}",
			_settings.TaskName,
			task.Uuid,
			typeof(TData).GetTag());

		// Built once before the loop, so every handler shares one accessor for this task.
		var accessor = _repository.BuildAccessor<TData>(task);
		foreach (var handler in _handlers)
		{
			// Handlers run one after another, and each is awaited before the next one starts.
			result += await ProcessAsync(task, accessor, handler);
		}

		return result;
	}

	private async Task<BackgroundTaskResultContainer> ProcessAsync(
		TTask task,
		IBackgroundTaskDataAccessor<TData> accessor,
		IBackgroundTaskWithAccessorHandler<TTask, TData> handler)
	{
		try
		{
			return await handler.ProcessAsync(task, accessor);
		}
		catch (Exception exception)
		{
			// The exception is reported and then logged, but not rethrown.
			await _reporter.ProcessExceptionAsync(
				_tag,
				exception,
				$"Fail process background task: {_settings.TaskName} #{task.Uuid} with {typeof(TData).GetTag()}.");
			_logger.LogError(
				exception,
				"Fail process background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {DataType}.",
				_settings.TaskName,
				task.Uuid,
				typeof(TData).GetTag());
		}

		// Reached only when the handler threw, because a normal result returns from inside the
		// try.
		return BackgroundTaskResultContainer.Fail;
	}
}
