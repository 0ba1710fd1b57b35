/*
 * Declares how tasks of one type are published to a queue, alone, with data or already in a
 * container, each with an optional delay, and how consumers take containers and return a
 * processing result.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;

internal interface IBackgroundTaskQueue<TTask>
where TTask : BackgroundTask
{
	void Publish(TTask task, TimeSpan? delay);

	void Publish(TTask task, BackgroundTaskData? data, TimeSpan? delay);

	void Publish(BackgroundTaskContainer<TTask> container, TimeSpan? delay = null);

	void Consume(
		int consumersQuantity,
		Func<BackgroundTaskContainer<TTask>, Task<RabbitMessageProcessingResult>> action);

	/// <summary>
	/// Shortcut for a single consumer that forwards to the overload with a quantity of one.
	/// </summary>
	void Consume(Func<BackgroundTaskContainer<TTask>, Task<RabbitMessageProcessingResult>> action)
		=> Consume(1, action);
}
