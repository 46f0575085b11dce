// Stand-in for WPF's WindowsBase under Mono (not the real library; Mono's own one throws
// NotImplementedException from Freezable.Freeze and Clone). Plain working versions of only the
// members that the plug-in and the WPF stand-ins use: dependency properties kept in a per-object
// table, freezing and cloning, Rect, and a per-thread dispatcher queue run by PushFrame.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public struct DependencyPropertyChangedEventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata() { }
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
            : this(defaultValue) { PropertyChangedCallback = propertyChangedCallback; }

        public object DefaultValue { get; set; }
        public PropertyChangedCallback PropertyChangedCallback { get; set; }
    }

    public sealed class DependencyProperty
    {
        private static readonly Dictionary<(string, Type), DependencyProperty> Registered
            = new Dictionary<(string, Type), DependencyProperty>();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            DefaultMetadata = metadata;
        }

        public string Name { get; }
        public Type PropertyType { get; }
        public Type OwnerType { get; }
        public PropertyMetadata DefaultMetadata { get; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (propertyType == null) throw new ArgumentNullException(nameof(propertyType));
            if (ownerType == null) throw new ArgumentNullException(nameof(ownerType));
            var metadata = typeMetadata ?? new PropertyMetadata(propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null);
            lock (Registered)
            {
                if (Registered.ContainsKey((name, ownerType)))
                    throw new ArgumentException($"'{name}' property was already registered by '{ownerType.Name}'.");
                return Registered[(name, ownerType)] = new DependencyProperty(name, propertyType, ownerType, metadata);
            }
        }

        public bool IsValidType(object value)
            => value == null ? !PropertyType.IsValueType || Nullable.GetUnderlyingType(PropertyType) != null : PropertyType.IsInstanceOfType(value);
    }

    /// <summary>
    /// Unlike WPF's DependencyObject, which derives from DispatcherObject and throws when its
    /// values are read or set from a thread other than the one that created it, this one has no
    /// thread check: any thread may call GetValue and SetValue.
    /// </summary>
    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        internal IEnumerable<KeyValuePair<DependencyProperty, object>> LocalValues => _values.ToList();

        public object GetValue(DependencyProperty dp)
        {
            if (dp == null) throw new ArgumentNullException(nameof(dp));
            return _values.TryGetValue(dp, out var value) ? value : dp.DefaultMetadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            if (dp == null) throw new ArgumentNullException(nameof(dp));
            if (this is Freezable f && f.IsFrozen)
                throw new InvalidOperationException($"Cannot set a property on object '{this}' because it is in a read-only state.");
            if (!dp.IsValidType(value))
                throw new ArgumentException($"'{value}' is not a valid value for property '{dp.Name}'.");
            var old = GetValue(dp);
            _values[dp] = value;
            if (!Equals(old, value)) OnPropertyChanged(new DependencyPropertyChangedEventArgs(dp, old, value));
        }

        protected virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
            => e.Property.DefaultMetadata.PropertyChangedCallback?.Invoke(this, e);
    }

    /// <summary>An object that can be made read-only (Freeze) or copied (Clone), as in WPF.</summary>
    public abstract class Freezable : DependencyObject
    {
        private bool _frozen;

        protected Freezable() { }

        public bool IsFrozen => _frozen;

        public bool CanFreeze => _frozen || FreezeCore(true);

        public void Freeze()
        {
            if (!CanFreeze) throw new InvalidOperationException("This Freezable cannot be frozen.");
            if (_frozen) return;
            FreezeCore(false);
            _frozen = true;
        }

        /// <summary>A modifiable copy: a new instance with this one's values (Freezable values cloned).</summary>
        public Freezable Clone()
        {
            var clone = CreateInstance();
            clone.CloneCore(this);
            return clone;
        }

        protected Freezable CreateInstance() => CreateInstanceCore();

        protected abstract Freezable CreateInstanceCore();

        protected virtual void CloneCore(Freezable sourceFreezable)
        {
            foreach (var pair in sourceFreezable.LocalValues)
                SetValue(pair.Key, pair.Value is Freezable f ? f.Clone() : pair.Value);
        }

        /// <summary>Checks (isChecking) or freezes the Freezable values this object holds.</summary>
        protected virtual bool FreezeCore(bool isChecking)
        {
            foreach (var f in LocalValues.Select(p => p.Value).OfType<Freezable>())
            {
                if (!isChecking) f.Freeze();
                else if (!f.CanFreeze) return false;
            }
            return true;
        }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Width and Height must be non-negative.");
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// WPF's Rect throws ArgumentException when Width or Height is set to a negative value;
        /// these setters accept any value, so only the constructor checks the sign.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Invalid = -1, Inactive = 0, SystemIdle = 1, ApplicationIdle = 2, ContextIdle = 3, Background = 4,
        Input = 5, Loaded = 6, Render = 7, DataBind = 8, Normal = 9, Send = 10
    }

    public enum DispatcherOperationStatus { Pending = 0, Aborted = 1, Completed = 2, Executing = 3 }

    public delegate object DispatcherOperationCallback(object arg);

    public sealed class DispatcherOperation
    {
        internal DispatcherOperation(Dispatcher dispatcher, DispatcherPriority priority, Delegate method, object[] args)
        {
            Dispatcher = dispatcher;
            Priority = priority;
            Method = method;
            Args = args;
        }

        internal Delegate Method { get; }
        internal object[] Args { get; }
        public Dispatcher Dispatcher { get; }
        public DispatcherPriority Priority { get; }
        public DispatcherOperationStatus Status { get; internal set; }
        public object Result { get; internal set; }
    }

    public class DispatcherFrame
    {
        public DispatcherFrame() { }
        public bool Continue { get; set; } = true;
    }

    /// <summary>
    /// One queue per thread. Operations run, highest priority first and in order of posting within a
    /// priority, only while a frame is pushed on the dispatcher's own thread; PushFrame returns when
    /// its frame's Continue turns false or nothing runnable is left (it never waits for more).
    /// </summary>
    public sealed class Dispatcher
    {
        [ThreadStatic] private static Dispatcher _current;
        private readonly List<DispatcherOperation> _queue = new List<DispatcherOperation>();

        private Dispatcher() { Thread = System.Threading.Thread.CurrentThread; }

        public static Dispatcher CurrentDispatcher => _current ?? (_current = new Dispatcher());

        public System.Threading.Thread Thread { get; }

        public bool HasShutdownStarted { get; private set; }

        /// <summary>Stops the dispatcher; queued operations are aborted.</summary>
        public void InvokeShutdown()
        {
            lock (_queue)
            {
                HasShutdownStarted = true;
                _queue.ForEach(op => op.Status = DispatcherOperationStatus.Aborted);
                _queue.Clear();
            }
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method, object arg)
            => Post(priority, method, new[] { arg });

        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
            => Post(DispatcherPriority.Normal, method, args ?? new object[0]);

        private DispatcherOperation Post(DispatcherPriority priority, Delegate method, object[] args)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            if (priority < DispatcherPriority.Inactive || priority > DispatcherPriority.Send)
                throw new ComponentModel.InvalidEnumArgumentException(nameof(priority), (int)priority, typeof(DispatcherPriority));
            var op = new DispatcherOperation(this, priority, method, args);
            lock (_queue)
            {
                if (HasShutdownStarted) op.Status = DispatcherOperationStatus.Aborted;
                else _queue.Add(op);
            }
            return op;
        }

        public static void PushFrame(DispatcherFrame frame)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            var dispatcher = CurrentDispatcher;
            if (dispatcher.HasShutdownStarted) throw new InvalidOperationException("Cannot perform this operation while dispatcher processing is suspended or shut down.");
            // WPF's PushFrame keeps waiting for new work until the frame's Continue turns false.
            // Here, an empty queue or one holding only Inactive operations ends the loop at once,
            // so work posted later runs only at the next PushFrame.
            while (frame.Continue && dispatcher.RunNext()) { }
        }

        private bool RunNext()
        {
            DispatcherOperation op;
            lock (_queue)
            {
                // Inactive operations wait; ties go to the earliest posted.
                op = _queue.Where(o => o.Priority > DispatcherPriority.Inactive).OrderByDescending(o => o.Priority).FirstOrDefault();
                if (op == null) return false;
                _queue.Remove(op);
                op.Status = DispatcherOperationStatus.Executing;
            }
            try
            {
                op.Result = op.Method.DynamicInvoke(op.Args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            finally
            {
                op.Status = DispatcherOperationStatus.Completed;
            }
            return true;
        }
    }
}
