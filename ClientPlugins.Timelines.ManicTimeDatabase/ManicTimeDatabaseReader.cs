/*
 * Opens a SQLite file read-only and returns the activities that overlap a time range, oldest start
 * first, each with its group and its times clipped to the range. Each group is built once per call
 * and shared by all of its activities.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
	public class ManicTimeDatabaseReader
	{
		/// <summary>
		/// The bounds are sent as text in this zero-padded layout, whose string order matches time
		/// order, so they compare correctly against times stored as text in the same layout.
		/// </summary>
		private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

		public Activity[] GetActivities(string path,
			Func<Group> createGroup,
			Func<Activity> createActivity,
			DateTime from,
			DateTime to)
		{
			var groups = new Dictionary<long, Group>();
			var activities = new List<Activity>();
			// Read-only mode means a missing path makes Open throw instead of creating an empty
			// database. A file without the queried tables fails at ExecuteReader.
			using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString()))
			{
				connection.Open();
				var command = connection.CreateCommand();
				// An activity overlaps only if it ends after from and starts before to, so one
				// that ends exactly at from is left out.
				command.CommandText = "SELECT a.Id, a.Name, a.StartLocalTime, a.EndLocalTime, g.Id, g.Name, g.Color FROM Activities a JOIN Groups g ON g.Id = a.GroupId"
					+ " WHERE a.EndLocalTime > $from AND a.StartLocalTime < $to ORDER BY a.StartLocalTime";
				command.Parameters.AddWithValue("$from", from.ToString(TimeFormat));
				command.Parameters.AddWithValue("$to", to.ToString(TimeFormat));
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						Group group;
						// Group ids are cached for this call only, so a second call builds new
						// Group objects.
						if (!groups.TryGetValue(reader.GetInt64(4), out group))
						{
							group = createGroup();
							group.SourceId = reader.GetInt64(4).ToString();
							group.DisplayName = reader.GetString(5);
							group.Color = reader.GetInt32(6);
							groups.Add(reader.GetInt64(4), group);
						}

						var activity = createActivity();
						activity.SourceId = reader.GetInt64(0).ToString();
						activity.DisplayName = reader.GetString(1);
						activity.Group = group;
						var start = reader.GetDateTime(2);
						var end = reader.GetDateTime(3);
						// The times are clipped to the range. For example, an activity from 23:00
						// the day before to 01:00, read for a day starting at 00:00, gets 00:00 to
						// 01:00.
						activity.StartTime = from > start ? from : start;
						activity.EndTime = to < end ? to : end;
						activities.Add(activity);
					}
				}
			}
			return activities.ToArray();
		}
	}
}
