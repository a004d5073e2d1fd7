/*
 * Pools objects on a stack: Get pops the most recently returned one, or calls the creation
 * function when the pool is empty.
 */
namespace MauiRouteApp.Components;

using System;
using System.Collections.Generic;

public class ObjectFactory<T> where T : new() {
	readonly Func<T> _createInstance;
	readonly Stack<T> _objects = new Stack<T>();

	public ObjectFactory(Func<T> createInstance) {
		this._createInstance = createInstance;
	}

	public T Get() {
		if (this._objects.Count > 0) {
			return this._objects.Pop();
		} else {
			return this._createInstance();
		}
	}

	public void Put(T obj) {
		this._objects.Push(obj);
	}
}
