// Stands in for Unity (Unity.Entities: what the SystemAPI.Query source generator emits per item type).
using System;
using System.Reflection;

namespace Unity.Entities
{
    /// <summary>Turns a query item type (RefRO/RefRW/DynamicBuffer/component/Entity) into its component and its value.</summary>
    internal static class QueryItems
    {
        /// <summary>The component type an item type requires (null for Entity).</summary>
        public static Type ComponentOf(Type itemType)
        {
            if (itemType == typeof(Entity))
            {
                return null;
            }
            if (itemType.IsGenericType)
            {
                Type def = itemType.GetGenericTypeDefinition();
                if (def == typeof(RefRW<>) || def == typeof(RefRO<>) || def == typeof(DynamicBuffer<>))
                {
                    return itemType.GetGenericArguments()[0];
                }
            }
            // Any other generic item type, such as EnabledRefRW<T>, is taken as a component type
            // itself here, whereas Unity's query also accepts enabled-bit and aspect item types.
            return itemType;
        }

        /// <summary>The item of type <typeparamref name="T"/> for the entity.</summary>
        public static T Get<T>(EntityManager em, Entity entity) => Getter<T>.Get(em, entity);

        private static class Getter<T>
        {
            public static readonly Func<EntityManager, Entity, T> Get = Build();

            private static Func<EntityManager, Entity, T> Build()
            {
                Type type = typeof(T);
                if (type == typeof(Entity))
                {
                    return (em, e) => (T)(object)e;
                }
                string maker = "MakeComponent";
                Type component = type;
                if (type.IsGenericType)
                {
                    Type def = type.GetGenericTypeDefinition();
                    if (def == typeof(RefRW<>))
                    {
                        maker = nameof(MakeRefRW);
                    }
                    else if (def == typeof(RefRO<>))
                    {
                        maker = nameof(MakeRefRO);
                    }
                    else if (def == typeof(DynamicBuffer<>))
                    {
                        maker = nameof(MakeBuffer);
                    }
                    if (maker != "MakeComponent")
                    {
                        component = type.GetGenericArguments()[0];
                    }
                }
                MethodInfo method = typeof(QueryItems).GetMethod(maker, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(component);
                return (Func<EntityManager, Entity, T>)Delegate.CreateDelegate(typeof(Func<EntityManager, Entity, T>), method);
            }
        }

        private static RefRW<C> MakeRefRW<C>(EntityManager em, Entity e) => new RefRW<C>(em.Store<C>(), e.Index);

        private static RefRO<C> MakeRefRO<C>(EntityManager em, Entity e) => new RefRO<C>(em.Store<C>(), e.Index);

        private static DynamicBuffer<C> MakeBuffer<C>(EntityManager em, Entity e) where C : struct => new DynamicBuffer<C>(em.BufferStoreOf<C>().Values[e.Index], em);

        private static C MakeComponent<C>(EntityManager em, Entity e) => em.Store<C>().Values[e.Index];
    }
}
