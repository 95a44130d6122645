/*
 * Rebuilds a custom pull-down menu in AutoCAD's menu bar through the late-bound COM application
 * object and reports the outcome as a status string. Any menu-bar entry with the same name is
 * removed first, so repeated calls leave one copy. The new menu is added to the ACAD menu group,
 * or to the first group if ACAD is absent, and is then appended to the menu bar.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace AutoCadAgentPlugin
{
    public static class MenuBuilder
    {
        private const string MenuName = "Auto批量打印";

        /// <summary>
        /// Returns a status message, or a failure message when there is no active document, without
        /// touching the menu.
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
                // Members are resolved at runtime through dynamic, so a missing member throws and
                // is handled by the outer catch.
                dynamic acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;

                dynamic menuBar = acadApp.MenuBar;
                // Only the first entry with the menu's name is removed; errors reading an
                // individual entry are skipped.
                for (int mi = 0; mi < menuBar.Count; mi++)
                {
                    try
                    {
                        if (menuBar.Item(mi).Name == MenuName)
                        {
                            menuBar.Item(mi).RemoveFromMenuBar();
                            ed.WriteMessage($"\n[菜单] 已移除旧版「{MenuName}」，准备重建");
                            break;
                        }
                    }
                    catch { }
                }

                dynamic groups = acadApp.MenuGroups;
                dynamic mainMenu = null;
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    try
                    {
                        var g = groups.Item(gi);
                        // Upper-casing the name makes the match case-insensitive.
                        if (g.Name.ToString().ToUpper() == "ACAD")
                        {
                            mainMenu = g;
                            ed.WriteMessage("\n[菜单] 找到 ACAD 菜单组");
                            break;
                        }
                    }
                    catch { }
                }

                if (mainMenu == null && groups.Count > 0)
                {
                    mainMenu = groups.Item(0);
                    ed.WriteMessage("\n[菜单] 使用第一个菜单组");
                }

                if (mainMenu == null)
                {
                    ed.WriteMessage("\n[菜单] 找不到可用的菜单组");
                    return "找不到可用的菜单组";
                }

                dynamic menus = mainMenu.Menus;
                // Each macro ends with a space, which AutoCAD treats as Enter to run the command.
                dynamic newMenu = menus.Add(MenuName);
                newMenu.AddMenuItem(0, "智能识图", "AIBT_SMART_RECOGNIZE ");
                newMenu.AddMenuItem(1, "插入图幅", "AIBT_INSERT_SHEET ");
                newMenu.AddMenuItem(2, "设置图名图号", "AIBT_SET_SHEET_INFO ");
                newMenu.AddMenuItem(3, "框选图名图号", "AIBT_BOX_REGION ");
                newMenu.AddMenuItem(4, "选择打印", "AIBT_SELECT_PRINT ");
                newMenu.AddMenuItem(5, "批量打印", "AIBT_BATCH_PRINT ");
                newMenu.AddMenuItem(6, "批量拆分文件", "AIBT_MULTI_FILE_SPLIT ");
                newMenu.AddMenuItem(7, "外部参照绑定", "AIBT_MULTI_XREF_BIND ");
                newMenu.AddMenuItem(8, "多文件打开", "AIBT_MULTI_FILE_OPEN ");
                newMenu.AddMenuItem(9, "多文件打印", "AIBT_MULTI_FILE_PRINT ");

                // Count is read after the old copy was removed, so with 8 menus the new one goes
                // in at index 8, the end.
                newMenu.InsertInMenuBar(menuBar.Count);

                ed.WriteMessage($"\n[菜单] 「{MenuName}」已插入菜单栏！");

                return "菜单创建并插入成功";
            }
            catch (Exception ex)
            {
                // The full exception text is also written so the stack trace appears on the
                // command line.
                ed.WriteMessage($"\n[菜单] 失败: {ex.Message}");
                ed.WriteMessage($"\n[菜单] 详细: {ex}");
                return "菜单加载失败: " + ex.Message;
            }
        }
    }
}
