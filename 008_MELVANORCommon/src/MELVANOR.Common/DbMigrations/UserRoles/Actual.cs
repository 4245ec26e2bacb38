/*
 * Converts legacy permissions into per-module user roles in a single transaction. Each legacy role
 * from the Query and each code in the user-roles dictionary becomes a role with one
 * RoleModuleSetting per known module id, and a role whose id already exists is skipped. Version-0
 * users then get their role id lists rebuilt and are marked as version 1. Unfinished notifications
 * get their pipe-separated legacy role ids moved into TargetCustomRoles. CreateOldRoleId ties
 * these steps together, so the id given to a legacy role must match the one written into users and
 * notifications.
 */
using Atis.Aquilon2.Core;
using Atis.Aquilon2.Core.BaseInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using XL.Base.Common.MyTasks;
using XL.Base.Common.Transactions;
using XL.Base.Dictionaries;
using XL.Base.Modules;
using XL.Base.Modules.Configs.Telephony;
using XL.Base.Notifications;
using XL.Base.Security;
using XL.Base.UserRoles;
using XL.Base.UserRoles.RoleModuleSettings;
using XL.Base.Users;
using MELVANOR.Common.Modules;

namespace MELVANOR.Common.DbMigrations.UserRoles
{
	public class Actual
	{
		/// <summary>
		/// The optional transaction is handed to TransactionHelper.InTransaction together with the
		/// body, and the body does every read and write through the transaction x it receives.
		/// </summary>
		public static void MigrateRoles(System.Data.IDbTransaction transaction = null)
		{
			TransactionHelper.InTransaction(x =>
			{
				var fact = new UserRoleItemsFactory();

				// The list is built once and reused for every created role. Every hard-coded
				// module name used in the switch below has to appear in it, or the dictionary
				// lookup throws KeyNotFoundException.
				var modulesIds = GetAllModuleIds().ToList();

				// Создание настроек
				var settingsFact = new RoleModuleSettingItemsFactory();

				// Пользователи
				var users = UserExtension.GetUsersByVersion(0, x)
					.ToList();

				// Старые роли (дискретные)
				var oldRoles = new Query(ConfigSettings.DefaultLanguage, 2) { Transaction = x }.QueryItems(0).Values;

				// Пользовательские роли (дискретные)
				var oldUserRoles = XL.Base.Dictionaries.Config.UserRolesDictionary?.Items?
						.Where(di => !string.IsNullOrEmpty(di?.Code))
						.Select(di => new Tuple<string, string>(di.Code, di.Title))
						.ToList() ?? new List<Tuple<string,string>>();

				// True only when the setting is exactly "1", so null or any other value counts as
				// false. It lowers the personal-data level for most modules to NotSet or
				// UnitsOnly.
				var isNewRqAccess = "1" == XL.Base.Security.Config.ClientsHideContacts;

				// Used only for RequestsModule in the skm, manager and marketolog branches.
				// Everywhere else isNewRqAccess decides instead.
				var isNewPhoneAccess = "1" == XL.Base.Security.Config.HidePhoneInRequests;
				

				// Перебор старых ролей
				foreach (var oldRole in oldRoles)
				{
					// For example, legacy id 12 becomes "OldRole12".
					var oldId = CreateOldRoleId(oldRole.ID);
					var role = fact.GetById(oldId, x);
					// A role that already exists is left as it is, settings included, so running
					// the migration again creates no duplicates.
					if (role == null)
					{
						role = fact.Create();
						// There is one setting per module id, all at NotSet, keyed by ModuleId.
						// ToDictionary throws if the two module id lists share an id.
						var settingsCol = CreateSettingsDefault(oldId, settingsFact, modulesIds)
							.ToDictionary(s => s.ModuleId, s => s);

						// The flags are reset before the switch, so any alias that no case matches
						// ends up with no role flags and with every module setting at NotSet.
						role.AllFilialsAccessLevel = CommonPermitionLevels.NotSet;
						role.AllModulesAccessPermitted = false;
						role.SettingsManagmentPermitted = false;
						role.UsersManagmentPermitted = false;
						role.NotificationsManagmentPermitted = false;

						// Привелегии настроек в старой роли
						switch (oldRole.Alias)
						{
							// These aliases share one grant on three modules. With isNewRqAccess
							// true, BusinessTasksModule gets reading, adding, functions,
							// modification, financial and reports at AllByUnit, while outloading,
							// personal data and flags stay NotSet.
							case "System":
							case "sysadmin":
							case "infoblocksadmin":
							case "structadmin":
							case "contentadmin":
							case "tagadmin":
							case "dictadmin":
							case "redaktor":
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								break;

							// Топ
							case "azmain":
								// azmain is the only alias that turns on every role flag and also
								// sets flagsLevel to AllByUnit on every module.
								role.AllFilialsAccessLevel = CommonPermitionLevels.AllByUnit;
								role.AllModulesAccessPermitted = true;
								role.SettingsManagmentPermitted = true;
								role.UsersManagmentPermitted = true;
								role.NotificationsManagmentPermitted = true;
								SetAllPermitions(settingsCol.Values, CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit);
								break;

							// Новый администратор
							case "main_manager":
								// main_manager's personal-data level does not depend on either
								// config switch, unlike every other branch that grants modules.
								role.NotificationsManagmentPermitted = true;
								SetAllPermitions(settingsCol["ClientsModule"], CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit); 
								SetAllPermitions(settingsCol["RequestsModule"], CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["TelephonyModule"], CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BaseXPContractModule"], CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit); 
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, CommonPermitionLevels.AllByUnit);								
								break;

							// Старый настройщик по сути
							case "skm":
								role.NotificationsManagmentPermitted = true;
								// skm and manager narrow personal data to UnitsOnly under the new
								// access mode instead of removing it, as the admin aliases do.
								SetAllPermitions(settingsCol["ClientsModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["RequestsModule"], CommonPermitionLevels.AllByUnit, isNewPhoneAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BaseXPContractModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								break;

							// Менеджер!
							case "manager":
								SetAllPermitions(settingsCol["ClientsModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["RequestsModule"], CommonPermitionLevels.AllByUnit, isNewPhoneAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BaseXPContractModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								// The manager role is also registered in the telephony config,
								// passing only this role's id in each call.
								TelephonyConfig.Instance.SetManagerUserRoleIds(new List<string>() { oldId }, x);
								break;

							// kassa and tx grant the same four modules with the same levels.
							case "kassa":
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit); 
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BaseXPContractModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);  
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								break;

							case "tx":
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BaseXPContractModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.UnitsOnly : CommonPermitionLevels.AllByUnit);
								break;

							// Маркетолог
							case "marketolog":
								role.NotificationsManagmentPermitted = true;
								// With isNewPhoneAccess true, marketolog loses RequestsModule
								// personal data entirely (NotSet), where skm and manager keep
								// UnitsOnly.
								SetAllPermitions(settingsCol["RequestsModule"], CommonPermitionLevels.AllByUnit, isNewPhoneAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								break;

							// Новый доступ в филиал
							case "filial_access":
								// This sets only the filial access level and leaves every module
								// setting at NotSet.
								role.AllFilialsAccessLevel = CommonPermitionLevels.UnitsOnly;
								break;

							// Новые доступы
							case "access_moneymove":
								// access_moneymove and operationExchangeAccess grant the same two
								// modules identically.
								SetAllPermitions(settingsCol["OperationsModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["MoneyMoveModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								break;
							case "access_calls":
								// The telephony grant follows isNewRqAccess, not isNewPhoneAccess.
								SetAllPermitions(settingsCol["TelephonyModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								break;
							case "canceloperations":
								// Only modification is raised, so the other levels of these two
								// settings stay NotSet from CreateSettingsDefault.
								settingsCol["OperationsModule"].DataModificationAccessLevel = CommonPermitionLevels.AllByUnit;
								settingsCol["MoneyMoveModule"].DataModificationAccessLevel = CommonPermitionLevels.AllByUnit;
								break;
							case "operationExchangeAccess":
								SetAllPermitions(settingsCol["OperationsModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["MoneyMoveModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								break;

							// Партнер (дистрибьютор)
							case "partner":
								// partner gets the same three modules and levels as the
								// admin-style aliases.
								SetAllPermitions(settingsCol["BusinessTasksModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["VehicleFinesModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								SetAllPermitions(settingsCol["AutosModule"], CommonPermitionLevels.AllByUnit, isNewRqAccess ? CommonPermitionLevels.NotSet : CommonPermitionLevels.AllByUnit);
								break;
						}

						// Выставить id и добавить
						role.SetId(oldId);
						// A null title becomes an empty name. The description below uses this
						// trimmed name.
						role.RoleName = oldRole.Title?.Trim() ?? "";
						role.CommonDescription = CreateOldRoleDescription(role.RoleName);
						
						// Добавление роли	
						fact.Add(role, x);

						// Создать все настроки
						foreach (var set in settingsCol.Values)
						{
							// A setting row is stored for every module after the role is added,
							// including modules left at NotSet.
							settingsFact.Add(set, x);
						}
					}
				}

				// Перебор старых пользовательских ролей
				foreach (var oldRole in oldUserRoles)
				{
					// The dictionary code is used as the role id unchanged, with no "OldRole"
					// prefix, so users that already list that code stay linked.
					var oldId = oldRole.Item1;
					var role = fact.GetById(oldId, x);
					if (role == null)
					{
						// Создать роль
						role = fact.Create();
						// The permission flags are not assigned here, so they keep whatever values
						// fact.Create gives.
						role.SetId(oldId);
						role.RoleName = oldRole.Item2?.Trim() ?? "";
						role.CommonDescription = CreateOldUserRoleDescription(role.RoleName);
						
						// Добавление роли	
						fact.Add(role, x);

						// Создать все натройки, кроме добавления!
						foreach (var set in CreateSettingsDefault(oldId, settingsFact, modulesIds))
						{
							// All these settings stay at NotSet. CreateSettingsDefault builds them
							// lazily, one per module id, as this loop enumerates them.
							settingsFact.Add(set, x);
						}
					}
				}

				// Перебор пользователей
				foreach (var user in users)
				{
					// Existing ids are kept and blank ones dropped. A null list starts empty.
					var roldesIds = user.GetUserRoleIds()?
						.Where(s => !string.IsNullOrEmpty(s))
						.ToList() ?? new List<string>();
					// Legacy role keys are appended in their converted form, for example 5 becomes
					// "OldRole5". Duplicates are not removed.
					roldesIds.AddRange(user.GetAllRoles(x).Keys.Select(CreateOldRoleId));

					// The version is set after the ids, and both changes are written by the single
					// Update below.
					user.SetUserRoleIds(roldesIds);

					// Версия 1
					user.SetUserMigrationVersion(1);

					// Обновить
					if(!user.CurrentItem.Update(x))
					{
						// A failed update throws and stops the migration, so the remaining users
						// and the notification step do not run.
						throw new Exception("FAIL");
					}


				}

				// Миграция уведомлений
				var notyFact = new NotificationsFactory();
				// Each notification's legacy role ids are moved into TargetCustomRoles.
				foreach (var noty in notyFact.GetUnfinishedWithOldTargetRoles(x))
				{
					var newIds = noty.TargetCustomRoles;
					// Empty pieces are dropped, so "3||7|" yields "OldRole3" and "OldRole7". A
					// non-numeric piece makes long.Parse throw FormatException.
					foreach (var oldIdStr in noty.TargetOLDRolesString.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries))
					{
						var oldId = CreateOldRoleId(long.Parse(oldIdStr));
						newIds.Add(oldId);
					}

					// The legacy string is emptied once its ids have been moved, and Modify saves
					// both changes.
					noty.TargetCustomRoles = newIds;
					noty.TargetOLDRolesString = "";
					notyFact.Modify(noty, x);
				}
			}, transaction);
		}

		/// <summary>
		/// Описание модулей
		/// </summary>
		private static IEnumerable<string> GetAllModuleIds()
		{
			// ModuleIds come first, then XpModuleIds. Duplicates are not removed here.
			return ModuleIds.All.Concat(XpModuleIds.All);
		}

		/// <summary>
		/// Создаёт настройки по умолчанию для данного доступа
		/// </summary>
		private static RoleModuleSetting CreateSettingsDefault(string roleId, RoleModuleSettingItemsFactory factory, string moduleId, CommonPermitionLevels defaultLevel = CommonPermitionLevels.NotSet)
		{
			// An empty string is rejected too, still reported as ArgumentNullException.
			if (string.IsNullOrEmpty(roleId))
			{
				throw new ArgumentNullException("roleId");
			}
			if (string.IsNullOrEmpty(moduleId))
			{
				throw new ArgumentNullException("moduleId");
			}
			if (factory == null)
			{
				throw new ArgumentNullException("factory");
			}

			// All nine access levels get defaultLevel. The callers here never pass it, so every
			// setting starts at NotSet.
			var returningSetting = factory.Create();
			returningSetting.RoleId = roleId;
			returningSetting.ModuleId = moduleId;

			returningSetting.DataReadingAccessLevel = defaultLevel;
			returningSetting.DataAddingAccessLevel = defaultLevel;
			returningSetting.ModuleFunctionsAccessLevel = defaultLevel;
			returningSetting.DataModificationAccessLevel = defaultLevel;
			returningSetting.DataOutloadingAccessLevel = defaultLevel;
			returningSetting.PersonalDataAccessLevel = defaultLevel;
			returningSetting.FinancialDataAccessLevel = defaultLevel;
			returningSetting.DataReportsAccessLevel = defaultLevel;
			returningSetting.FlagsAccessLevel = defaultLevel;

			return returningSetting;
		}

		/// <summary>
		/// Выставляет все привелегии одного уровня
		/// </summary>
		private static void SetAllPermitions(RoleModuleSetting settings, CommonPermitionLevels level, CommonPermitionLevels privacyLevel = CommonPermitionLevels.NotSet, CommonPermitionLevels flagsLevel = CommonPermitionLevels.NotSet)
		{
			if (settings == null)
			{
				throw new ArgumentNullException("settings");
			}

			// Outloading is always forced to NotSet whatever level is given. Personal data and
			// flags have their own parameters, both NotSet by default.
			settings.DataReadingAccessLevel = level;
			settings.DataAddingAccessLevel = level;
			settings.ModuleFunctionsAccessLevel = level;
			settings.DataModificationAccessLevel = level;
			settings.DataOutloadingAccessLevel = CommonPermitionLevels.NotSet;
			settings.PersonalDataAccessLevel = privacyLevel;
			settings.FinancialDataAccessLevel = level;
			settings.DataReportsAccessLevel = level;
			settings.FlagsAccessLevel = flagsLevel;
		}

		/// <summary>
		/// Выставляет всем настройкам доступ к модулю по умолчанию
		/// </summary>
		private static void SetAllPermitions(IEnumerable<RoleModuleSetting> settings, CommonPermitionLevels level, CommonPermitionLevels privacyLevel = CommonPermitionLevels.NotSet, CommonPermitionLevels flagsLevel = CommonPermitionLevels.NotSet)
		{
			if (settings == null)
			{
				throw new ArgumentNullException("settings");
			}

			foreach (var set in settings )
			{
				// Each setting gets the same three levels by way of the single-setting overload,
				// which throws on a null element.
				SetAllPermitions(set, level, privacyLevel, flagsLevel);
			}
		}

		/// <summary>
		/// Создаёт настройки по умолчанию для данного доступа
		/// </summary>
		private static IEnumerable<RoleModuleSetting> CreateSettingsDefault(string roleId, RoleModuleSettingItemsFactory factory, IEnumerable<string> moduleIds)
		{
			if (moduleIds == null)
			{
				throw new ArgumentNullException("moduleIds");
			}

			// Select is deferred, so the checks on roleId and factory run only when an element is
			// enumerated, and an empty moduleIds never checks them. Each enumeration creates new
			// setting objects.
			return moduleIds.Select(moduleId => CreateSettingsDefault(roleId, factory, moduleId));
		}

		/// <summary>
		/// Формирует id по оригинальному Item id
		/// </summary>
		private static string CreateOldRoleId(long oldId)
		{
			// This is the single mapping from a legacy numeric id to a role id, used for roles,
			// users and notifications alike. For example, 12 becomes "OldRole12".
			return $"OldRole{oldId}";
		}

		/// <summary>
		/// Создаёт описание к старой роли
		/// </summary>
		private static string CreateOldRoleDescription(string oldName)
		{
			// The trimmed role name is embedded, so a role with no title ends with an empty
			// old-name part.
			return $"Смигрированно из основных ролей. Старое название {oldName}";
		}

		/// <summary>
		/// Создаёт описание к новой роли
		/// </summary>
		private static string CreateOldUserRoleDescription(string oldName)
		{
			// Same format as the legacy-role description, but it marks the role as coming from the
			// user-roles dictionary.
			return $"Смигрированно из пользовательских ролей. Старое название {oldName}";
		}
	}
}
