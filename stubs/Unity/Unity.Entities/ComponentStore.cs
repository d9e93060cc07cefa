// Stands in for Unity (Unity.Entities: chunk storage), written as one array per component type indexed by entity index.
using System;

namespace Unity.Entities
{
    /// <summary>Storage of one component (or buffer) type for all entities of a world, indexed by entity index.</summary>
    internal abstract class ComponentStore
    {
        public readonly Type Type;

        /// <summary>Entities that have the component.</summary>
        public bool[] Present = new bool[16];

        /// <summary>How many entities have the component.</summary>
        public int Count;

        protected ComponentStore(Type type)
        {
            Type = type;
        }

        public bool Has(int index) => index < Present.Length && Present[index];

        /// <summary>Adds the component with its default value; keeps the value if already present.</summary>
        public void Add(int index)
        {
            Grow(index);
            if (Present[index])
            {
                return;
            }
            Present[index] = true;
            Count++;
            ResetSlot(index);
        }

        public void Remove(int index)
        {
            if (!Has(index))
            {
                return;
            }
            Present[index] = false;
            Count--;
            ClearSlot(index);
        }

        protected void Grow(int index)
        {
            if (index < Present.Length)
            {
                return;
            }
            int size = Present.Length;
            while (size <= index)
            {
                size *= 2;
            }
            Array.Resize(ref Present, size);
            Resize(size);
        }

        protected abstract void Resize(int size);
        protected abstract void ResetSlot(int index);
        protected abstract void ClearSlot(int index);

        /// <summary>Copies the component of entity <paramref name="from"/> onto entity <paramref name="to"/> (buffers deep-copied).</summary>
        public abstract void CopyTo(int from, int to);

        public abstract void SetBoxed(int index, object value);

        /// <summary>Rewrites the Entity fields of one stored value through <paramref name="map"/>.</summary>
        public abstract void Remap(int index, Func<Entity, Entity> map);

        public static ComponentStore Create(Type type)
        {
            Type storeType = typeof(IBufferElementData).IsAssignableFrom(type)
                ? typeof(BufferStore<>).MakeGenericType(type)
                : typeof(ComponentStore<>).MakeGenericType(type);
            return (ComponentStore)Activator.CreateInstance(storeType);
        }
    }

    /// <summary>Values of one component type (struct, tag or managed class).</summary>
    internal sealed class ComponentStore<T> : ComponentStore
    {
        public T[] Values = new T[16];

        public ComponentStore() : base(typeof(T)) { }

        protected override void Resize(int size) => Array.Resize(ref Values, size);
        protected override void ResetSlot(int index) => Values[index] = default;
        protected override void ClearSlot(int index) => Values[index] = default;

        public override void CopyTo(int from, int to)
        {
            Add(to);
            T value = Values[from];
            if (value is ICloneable cloneable)
            {
                value = (T)cloneable.Clone();
            }
            Values[to] = value;
        }

        public override void SetBoxed(int index, object value) => Values[index] = (T)value;

        public override void Remap(int index, Func<Entity, Entity> map)
        {
            if (EntityRemap.HasEntityFields(typeof(T)))
            {
                Values[index] = EntityRemap.Apply(Values[index], map);
            }
        }
    }

    /// <summary>The elements of one entity's dynamic buffer, shared by all DynamicBuffer handles to it.</summary>
    internal sealed class BufferData<T> where T : struct
    {
        public T[] Items;
        public int Length;

        public BufferData(int capacity = 8)
        {
            Items = new T[Math.Max(capacity, 1)];
        }

        public void EnsureCapacity(int capacity)
        {
            if (Items.Length < capacity)
            {
                Array.Resize(ref Items, Math.Max(capacity, Items.Length * 2));
            }
        }

        public BufferData<T> Clone()
        {
            var copy = new BufferData<T>(Items.Length);
            Array.Copy(Items, copy.Items, Length);
            copy.Length = Length;
            return copy;
        }
    }

    /// <summary>The buffers of one buffer element type.</summary>
    internal sealed class BufferStore<T> : ComponentStore where T : struct
    {
        public BufferData<T>[] Values = new BufferData<T>[16];

        public BufferStore() : base(typeof(T)) { }

        protected override void Resize(int size) => Array.Resize(ref Values, size);
        protected override void ResetSlot(int index) => Values[index] = new BufferData<T>();
        protected override void ClearSlot(int index) => Values[index] = null;

        public override void CopyTo(int from, int to)
        {
            Add(to);
            Values[to] = Values[from].Clone();
        }

        public override void SetBoxed(int index, object value) => Values[index] = (BufferData<T>)value;

        public override void Remap(int index, Func<Entity, Entity> map)
        {
            if (!EntityRemap.HasEntityFields(typeof(T)))
            {
                return;
            }
            BufferData<T> data = Values[index];
            for (int i = 0; i < data.Length; i++)
            {
                data.Items[i] = EntityRemap.Apply(data.Items[i], map);
            }
        }
    }
}
