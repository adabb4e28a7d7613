/*
 * Keeps one instance per service type, made on first request and returned on every later request.
 */
using System;
using System.Collections.Generic;
using DaltaNia.Services.Core;

namespace DaltaNia.Services.LogicService
{
    /// <summary>
    /// 服务管理: 每种服务只创建一个实例 (服务的命令注册在共享的命令表中).
    /// </summary>
    internal static class MServiceManager
    {
        private static readonly Dictionary<Type, MService> Services = new Dictionary<Type, MService>();

        public static T GetService<T>() where T : MService, new()
        {
            // Thanks to the lock, two threads asking at once get the same instance and never add
            // the type twice.
            lock (Services)
            {
                if (!Services.TryGetValue(typeof(T), out var service))
                {
                    service = new T();
                    Services.Add(typeof(T), service);
                }

                return (T)service;
            }
        }
    }
}
