/*
 * Stores per-user settings as JSON strings in Setting entities of the config session, looked up by
 * key. Find checks a local cache first, then searches for an exact key match and takes the first
 * setting owned by the current user, caching it. Get treats missing or empty JSON as null. Set
 * updates the found entity or creates one linked to the current user, then starts a save of the
 * config session.
 */
using System;
using System.Collections.Generic;
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Session
{
    internal class SettingsManager
    {
        private ClientState _clientState;
        /// <summary>
        /// Only hits are cached, so a missing key is searched again on every call.
        /// </summary>
        private readonly Dictionary<string, IXDATOR.BaseModel.Entities.Setting> _byKey;

        public SettingsManager(ClientState clientState)
        {
            _clientState = clientState;
            _byKey = new Dictionary<string, Setting>();
        }

        public string? Get(string key)
        {
            var setting = Find(key);
            // Empty JSON reads as null, the same as having no setting.
            if (setting is not { } value) return null;
            var json = value.JsonData;
            return !string.IsNullOrEmpty(json) ? json : null;
        }

        public void Set(string key, string json)
        {
            var existing = Find(key);
            if (existing is { } setting)
            {
                setting.JsonData = json;
            }
            else
            {
                var s = new IXDATOR.BaseModel.Entities.Setting(_clientState.ConfigSession)
                {
                    Key = key,
                    JsonData = json,
                };
                // If the user is not found in the session, the setting is created without an
                // owner, so a later search after the cache is lost will not match it.
                if (_clientState.ConfigSession.GetObjFromGuid<User>(_clientState.UserId) is { } user) s.User = user;
                _byKey[key] = s;
            }

            // Each Set saves the whole config session, including any other pending changes in it.
            Saver.StartSave(_clientState.ConfigSession, _clientState);
        }

        private Setting? Find(string key)
        {
            if (_byKey.TryGetValue(key, out var cached)) return cached;

            foreach (var setting in Searcher.Search<Setting>(_clientState.ConfigSession,
                         new FieldCriterion()
                         {
                             FieldId = Setting.Fields.Key,
                             Filter = new StringSearchFilter() { Type = StringMatchType.Exact, Value = key }
                         }, int.MaxValue))
            {
                if (setting.User?.ObjId != _clientState.UserId) continue;
                _byKey[key] = setting;
                return setting;
            }

            return null;
        }
    }
}
