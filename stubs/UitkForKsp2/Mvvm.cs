// Stand-in for UitkForKsp2's MVVM kit (UitkForKsp2.MVVM.*): view-model base, relay commands, converter groups
// (with the library's "Localization" and "UppercaseLocalization") and the UXML CommandBinding.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using UnityEngine.UIElements;

namespace UitkForKsp2.MVVM.Core
{
    public abstract partial class ViewModelBase : INotifyPropertyChanged, INotifyBindablePropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<BindablePropertyChangedEventArgs> propertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            propertyChanged?.Invoke(this, new BindablePropertyChangedEventArgs(propertyName));
        }

        /// <summary>Stores the value and raises the change events, unless it is equal to the stored one.</summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

namespace UitkForKsp2.MVVM.Commands
{
    public partial class RelayCommand : ICommand
    {
        readonly Action _execute;
        readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object parameter) => _execute();
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace UitkForKsp2.MVVM.Converters
{
    public partial interface IConverter<in TFrom, out TTo>
    {
        TTo Convert(TFrom value);
    }

    public partial interface IConverterGroup
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        bool RefreshOnLocalizationChange { get; }
        void RegisterConverters(ConverterGroupBuilder builder);
    }

    public sealed partial class ConverterGroupBuilder
    {
        internal ConverterGroupBuilder(ConverterGroup group) { Group = group; }
        internal ConverterGroup Group { get; }
        public ConverterGroupBuilder Add<TFrom, TTo>(IConverter<TFrom, TTo> converter)
        {
            Group.AddConverter<TFrom, TTo>(converter.Convert);
            return this;
        }
    }

    /// <summary>Registers converter groups with UI Toolkit under their ids, for UXML source-to-ui-converters.</summary>
    public static partial class ConverterGroupRegistry
    {
        static ConverterGroupRegistry() => Register(new LocalizationGroup("Localization", false), new LocalizationGroup("UppercaseLocalization", true));

        /// <summary>Makes sure the library's own groups are registered.</summary>
        internal static void EnsureBuiltIns() { }

        public static void Register(params IConverterGroup[] groups)
        {
            foreach (IConverterGroup g in groups)
            {
                var builder = new ConverterGroupBuilder(new ConverterGroup(g.Id, g.DisplayName, g.Description));
                g.RegisterConverters(builder);
                ConverterGroups.RegisterConverterGroup(builder.Group);
            }
        }

        /// <summary>"#key" → its translation (the key when it has none); other text is kept. Optionally upper-cased.</summary>
        sealed class LocalizationGroup : IConverterGroup, IConverter<string, string>
        {
            readonly bool _upper;
            public LocalizationGroup(string id, bool upper) { Id = id; _upper = upper; }
            public string Id { get; }
            public string DisplayName => Id;
            public string Description => "Translates #keys";
            public bool RefreshOnLocalizationChange => true;
            public void RegisterConverters(ConverterGroupBuilder builder) => builder.Add(this);

            public string Convert(string value)
            {
                string key = null;
                Stubs.Panels.Localize(ref value, ref key, false);
                return _upper ? value?.ToUpper(CultureInfo.CurrentCulture) : value;
            }
        }
    }
}

namespace UitkForKsp2.MVVM.Bindings
{
    /// <summary>On a Button: a click runs the command at <see cref="command"/>; the button is enabled while it can execute.</summary>
    public partial class CommandBinding : Binding
    {
        ICommand _bound;
        Button _button;
        public string command { get; set; }

        internal override void Update(VisualElement element, string property, object source, bool relocalize)
        {
            ICommand found = source != null && TryRead(source, command, out object value) ? value as ICommand : null;
            if (source != null && found == null)
                Stubs.Panels.Problem($"command binding of '{element.name}': {source.GetType().Name} has no command '{command}'");
            if (ReferenceEquals(found, _bound) && _button == element) return;
            if (_button != null) _button.clicked -= Run;
            if (_bound != null) _bound.CanExecuteChanged -= Refresh;
            _bound = found;
            _button = element as Button;
            if (_button != null) _button.clicked += Run;
            if (_bound != null) _bound.CanExecuteChanged += Refresh;
            Refresh(null, EventArgs.Empty);
        }

        void Run() { if (_bound != null && _bound.CanExecute(null)) _bound.Execute(null); }
        void Refresh(object sender, EventArgs e) => _button?.SetEnabled(_bound != null && _bound.CanExecute(null));
    }
}
