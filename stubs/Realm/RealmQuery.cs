// Part of a small working replacement of the object database: the LINQ queryable that All<T>()
// returns. Each run of a query reads the objects the store holds at that moment, so results are
// live; the operators are those of LINQ to objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Realms
{
    internal interface IRealmQuery
    {
        /// <summary>
        /// An expression for the objects as they are now.
        /// </summary>
        Expression Bind();
    }

    internal sealed class RealmQuery<T> : IOrderedQueryable<T>, IRealmQuery, IRealmCollection<T>
    {
        private readonly Func<IEnumerable<T>> source;
        private readonly RealmQueryProvider provider;

        internal RealmQuery(Realm realm, Func<IEnumerable<T>> source)
        {
            this.source = source;
            provider = new RealmQueryProvider(realm);
            Expression = Expression.Constant(this);
        }

        internal RealmQuery(RealmQueryProvider provider, Expression expression)
        {
            this.provider = provider;
            Expression = expression;
        }

        internal Realm Realm => provider.Realm;

        public Type ElementType => typeof(T);

        public Expression Expression { get; }

        public IQueryProvider Provider => provider;

        public IEnumerator<T> GetEnumerator()
        {
            if (source is not null)
            {
                return source().GetEnumerator();
            }
            // The bound expression runs as LINQ to objects, so any operator or predicate works.
            // Realm translates queries for its own engine and throws NotSupportedException for the
            // operators and expressions it cannot translate.
            return ((IEnumerable<T>)new EnumerableQuery<T>(RealmQueryProvider.Bind(Expression))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        int IReadOnlyCollection<T>.Count => this.AsEnumerable().Count();

        T IReadOnlyList<T>.this[int index] => this.AsEnumerable().ElementAt(index);

        Expression IRealmQuery.Bind()
        {
            var now = source is not null ? source() : new EnumerableQuery<T>(RealmQueryProvider.Bind(Expression));
            return Expression.Constant(now.AsQueryable(), typeof(IQueryable<T>));
        }
    }

    internal sealed class RealmQueryProvider : IQueryProvider
    {
        internal RealmQueryProvider(Realm realm)
        {
            Realm = realm;
        }

        internal Realm Realm { get; }

        public IQueryable CreateQuery(Expression expression)
        {
            var elementType = expression.Type.GetInterfaces().Append(expression.Type)
                .First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(typeof(RealmQuery<>).MakeGenericType(elementType),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this, expression }, null);
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new RealmQuery<TElement>(this, expression);
        }

        public object Execute(Expression expression)
        {
            var bound = Bind(expression);
            return ((IQueryProvider)new EnumerableQuery<object>(bound)).Execute(bound);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            var bound = Bind(expression);
            return ((IQueryProvider)new EnumerableQuery<TResult>(bound)).Execute<TResult>(bound);
        }

        /// <summary>
        /// Puts the current objects in place of every Realm query in the expression.
        /// </summary>
        internal static Expression Bind(Expression expression) => new Binder().Visit(expression);

        private sealed class Binder : ExpressionVisitor
        {
            protected override Expression VisitConstant(ConstantExpression node)
            {
                return node.Value is IRealmQuery query ? query.Bind() : node;
            }
        }
    }
}
