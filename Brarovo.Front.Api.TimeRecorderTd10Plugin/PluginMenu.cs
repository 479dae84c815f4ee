/*
 * Defines the plugin's screen menu entries as id and name pairs. Each read of PluginScreenMenu
 * builds a new list with one entry always present and four more when
 * TimeRecorderTd10.IsMainTerminal is true.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    internal class PluginMenu
    {
        public int Id { get; }

        public string Name { get; }

        public PluginMenu(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public static List<PluginMenu> PluginScreenMenu
        {
            get
            {
                var menu = new List<PluginMenu> {
                            new PluginMenu(10005, "Обновить пользователей на устройстве"),
                    };
                // Changes to a returned list do not affect later reads, because each read builds
                // the list from scratch.
                if (TimeRecorderTd10.IsMainTerminal)
                {
                    menu.AddRange(new List<PluginMenu> {
                            new PluginMenu(10003, "Синхронизировать время"),
                            new PluginMenu(10006, "Удалить пользователей на устройстве"),
                            new PluginMenu(10008, "Считать данные о пробивках с устройства"),
                            new PluginMenu(10009, "Удалить данные о пробивках с устройства")
                        });
                }

                return menu;
            }
        }
    }
}
