using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Tools;

public interface IBackgroundTaskDataAccessor<TData> where TData : BackgroundTaskData
{
    TModel? Get<TModel>() where TModel : TData;
}
