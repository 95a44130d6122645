/*
 * Makes sure the AutoCAD menu bar has a pull-down menu named MenuName, using late-bound COM calls.
 * EnsureMenuLoaded first scans the menu bar for a menu with that name. If none is found, it picks
 * the ACAD menu group, or else the first group. It then adds five command items and appends the
 * menu to the end of the bar. Each outcome comes back as a status string.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 通过 AutoCAD COM 接口在菜单栏中添加「AI 批量打印」下拉菜单（已存在则跳过）。
    /// </summary>
    public static class MenuBuilder
    {
        private const string MenuName = "AI 批量打印";

        /// <summary>
        /// With no active document it returns before anything is written to the command line,
        /// because the Editor is only reachable through a document.
        /// </summary>
        public static string EnsureMenuLoaded()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return "没有活动文档";
            }

            Editor ed = doc.Editor;
            try
            {
                // Every dynamic member access is resolved at runtime, so a missing COM member
                // throws here and is caught by the outer handler.
                dynamic acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                dynamic menuBar = acadApp.MenuBar;

                // 菜单栏中已有同名菜单则不再重复创建
                for (int index = 0; index < menuBar.Count; index++)
                {
                    // A menu that fails to report its name is skipped, so one bad entry does not
                    // stop the duplicate check.
                    try
                    {
                        if (menuBar.Item(index).Name == MenuName)
                        {
                            ed.WriteMessage("\n[菜单] 「AI 批量打印」已存在于菜单栏");
                            return "菜单已存在";
                        }
                    }
                    catch
                    {
                    }
                }

                // 优先使用 ACAD 菜单组
                dynamic menuGroups = acadApp.MenuGroups;
                dynamic group = null;
                for (int index = 0; index < menuGroups.Count; index++)
                {
                    try
                    {
                        object candidate = menuGroups.Item(index);
                        // The name is upper-cased first, so "acad" or "Acad" also match.
                        if (((dynamic)candidate).Name.ToString().ToUpper() == "ACAD")
                        {
                            group = candidate;
                            ed.WriteMessage("\n[菜单] 找到 ACAD 菜单组");
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // For example, if the only groups are CUSTOM and EXPRESS, CUSTOM is used.
                if (group == null && menuGroups.Count > 0)
                {
                    group = menuGroups.Item(0);
                    ed.WriteMessage("\n[菜单] 使用第一个菜单组");
                }

                if (group == null)
                {
                    ed.WriteMessage("\n[菜单] 找不到可用的菜单组");
                    return "找不到可用的菜单组";
                }

                dynamic menus = group.Menus;
                dynamic popup = menus.Add(MenuName);
                // The first argument sets the item's position. The trailing space in each macro
                // acts as Enter, so clicking the item runs the command.
                popup.AddMenuItem(0, "插入图幅", "AIBT_INSERT_SHEET ");
                popup.AddMenuItem(1, "设置图名图号", "AIBT_SET_SHEET_INFO ");
                popup.AddMenuItem(2, "框选图名图号", "AIBT_BOX_REGION ");
                popup.AddMenuItem(3, "选择打印", "AIBT_SELECT_PRINT ");
                popup.AddMenuItem(4, "智能识图", "AIBT_SMART_RECOGNIZE ");
                // Using the current Count as the index puts the new menu after the last existing
                // one.
                popup.InsertInMenuBar(menuBar.Count);

                ed.WriteMessage("\n[菜单] 「AI 批量打印」已插入菜单栏！");
                return "菜单创建并插入成功";
            }
            catch (System.Exception ex)
            {
                // The command line gets both the short message and the full exception text, but
                // the returned string carries only the message.
                ed.WriteMessage("\n[菜单] 失败: " + ex.Message);
                ed.WriteMessage("\n[菜单] 详细: " + ex.ToString());
                return "菜单加载失败: " + ex.Message;
            }
        }
    }
}
