// Plain stand-in of Prism.Commands (Prism is not served): DelegateCommand as the view-models use it.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;
        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            if (_context != null && _context != SynchronizationContext.Current)
                _context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            else
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object? parameter) => CanExecuteCore(parameter);
        void ICommand.Execute(object? parameter) => ExecuteCore(parameter);
        protected abstract bool CanExecuteCore(object? parameter);
        protected abstract void ExecuteCore(object? parameter);

        // Raises CanExecuteChanged whenever the named property of the expression's owner changes.
        protected void Observe(LambdaExpression expression)
        {
            // Only a single property access is watched, and only if its owner implements
            // INotifyPropertyChanged; Prism's observer also follows nested chains such as A.B.C.
            var member = expression.Body as MemberExpression ?? throw new ArgumentException("Property expression expected");
            var owner = Expression.Lambda(member.Expression!).Compile().DynamicInvoke();
            if (owner is INotifyPropertyChanged npc)
                npc.PropertyChanged += (_, e) => { if (e.PropertyName == member.Member.Name) RaiseCanExecuteChanged(); };
        }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private Func<bool> _canExecute;

        public DelegateCommand(Action execute) : this(execute, () => true) { }
        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute));
        }

        public void Execute() => _execute();
        public bool CanExecute() => _canExecute();
        protected override bool CanExecuteCore(object? parameter) => CanExecute();
        protected override void ExecuteCore(object? parameter) => Execute();

        public DelegateCommand ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            _canExecute = canExecuteExpression.Compile();
            Observe(canExecuteExpression);
            return this;
        }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;

        /// <summary>
        /// Any T is accepted here, unlike Prism, which throws when T is a value type that is not
        /// Nullable.
        /// </summary>
        public DelegateCommand(Action<T> execute) => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

        public void Execute(T parameter) => _execute(parameter);
        protected override bool CanExecuteCore(object? parameter) => true;
        protected override void ExecuteCore(object? parameter) => Execute(Convert(parameter));

        // XAML hands CommandParameter over as a string: convert it to T where T is a simple type.
        private static T Convert(object? parameter)
        {
            if (parameter is T t) return t;
            if (parameter == null) return default!;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return target.IsEnum
                ? (T)Enum.Parse(target, parameter.ToString()!)
                : (T)System.Convert.ChangeType(parameter, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
