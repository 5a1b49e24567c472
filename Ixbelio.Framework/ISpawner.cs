/*
 * Moves an item out into a new window, optionally at a point.
 */
using System.Windows;

namespace Ixbelio.Framework
{
    public interface ISpawner<T> where T : ClosableViewModel
    {
        void Spawn(T item, bool closeOnEmpty, Point? p);
        bool TrySpawn(T item, bool closeOnEmpty, Point? p);
    }
}
