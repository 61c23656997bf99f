// Stand-in for the maker's FunctionalProgramming library, which no registry serves: only what this project calls.
using System.Collections;
using System.Collections.Immutable;

namespace FunctionalProgramming
{
    public readonly record struct Unit
    {
        public static Unit Default => default;
    }

    public readonly struct Option<T>
    {
        private readonly T _value;
        private readonly bool _isSome;

        internal Option(T value) => (_value, _isSome) = (value, true);

        public Option<TResult> Map<TResult>(Func<T, TResult> map) => _isSome ? new(map(_value)) : default;

        public Option<T> Tap(Action<T> action)
        {
            if (_isSome) action(_value);
            return this;
        }

        public T GetOrElse(Func<T> orElse) => _isSome ? _value : orElse();

        public Result<T> ToResult()
            => _isSome ? new(_value) : new(new InvalidOperationException($"No {typeof(T).Name} found."));
    }

    public sealed class Result<T>
    {
        private readonly T _value = default!;
        private readonly Exception? _error;

        public Result(T value) => _value = value;

        public Result(Exception error) => _error = error;

        public TResult Match<TResult>(Func<T, TResult> ok, Func<Exception, TResult> failure)
            => _error is null ? ok(_value) : failure(_error);

        public Result<TResult> Map<TResult>(Func<T, TResult> map)
            => Match(value => new Result<TResult>(map(value)), error => new Result<TResult>(error));

        public Result<TResult> Select<TResult>(Func<T, TResult> map) => Map(map);

        public Result<TResult> SelectMany<TOther, TResult>(Func<T, Result<TOther>> bind, Func<T, TOther, TResult> project)
            => Match(value => bind(value).Map(other => project(value, other)), error => new Result<TResult>(error));

        public Result<T> Tap(Action<T> action) => Map(value =>
        {
            action(value);
            return value;
        });

        public T OnFailure(Func<Exception, T> failure) => Match(value => value, failure);
    }

    /// <summary>An immutable list; AddFirst prepends, so it enumerates newest first.</summary>
    public sealed class FList<T>(ImmutableStack<T> items) : IEnumerable<T>
    {
        public FList<T> AddFirst(T item) => new(items.Push(item));

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator FList<T>(FList.EmptyList _) => new(ImmutableStack<T>.Empty);
    }

    public static class FList
    {
        public sealed class EmptyList;

        public static EmptyList Empty { get; } = new();
    }

    public static class Prelude
    {
        public static Result<T> Ok<T>(T value) => new(value);

        public static Result<Unit> TryCatch(Action action) => TryCatch(() =>
        {
            action();
            return Unit.Default;
        });

        public static Result<T> TryCatch<T>(Func<T> func)
        {
            try
            {
                return new(func());
            }
            catch (Exception ex)
            {
                return new(ex);
            }
        }

        public static Task<Result<Unit>> TryCatch(Func<Task> func) => TryCatch(async () =>
        {
            await func();
            return Unit.Default;
        });

        public static async Task<Result<T>> TryCatch<T>(Func<Task<T>> func)
        {
            try
            {
                return new(await func());
            }
            catch (Exception ex)
            {
                return new(ex);
            }
        }
    }

    public static class Extensions
    {
        public static Option<T> AsOption<T>(this T? value) => value is null ? default : new(value);

        /// <summary>More than one match is a failure; none is an empty option.</summary>
        public static Result<Option<T>> SingleOrNone<T>(this IEnumerable<T> source, Func<T, bool> predicate)
            => Prelude.TryCatch(() => source.Where(predicate).Select(item => new Option<T>(item)).SingleOrDefault());

        public static async Task<Unit> Then(this Task task, Func<Task> next)
        {
            await task;
            await next();
            return Unit.Default;
        }

        public static Task<Unit> Then(this Task task, Action next) => task.Then(() =>
        {
            next();
            return Task.CompletedTask;
        });

        public static async Task<TResult> Then<T, TResult>(this Task<T> task, Func<T, TResult> next) => next(await task);

        public static async Task<T> Pure<T>(this Task task, T value)
        {
            await task;
            return value;
        }

        public static async Task Match<T>(this Task<Result<T>> task, Func<T, Task> ok, Func<Exception, Task> failure)
            => await (await task).Match(ok, failure);

        public static async Task MatchError<T>(this Task<Result<T>> task, Func<Exception, Task> failure)
            => await (await task).Match(_ => Task.CompletedTask, failure);
    }
}
