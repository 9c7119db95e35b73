/*
 * Maps legacy timeline type names to change-log schemas and back. Built-in types have fixed
 * schemas, and other types get a schema inherited from a generic base. The reverse lookups use
 * tables built from the schemas' type names when the class is initialized.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Version = System.Version;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
	public static class LegacyTimelineTypeSchemaMap
	{
		private static readonly Dictionary< string, ChangeLogSchema > _schemaByTimelineType = new Dictionary< string, ChangeLogSchema >
		{
			{ "ManicTime/Applications", ChangeLogSchemas.Application },
			{ "ManicTime/ComputerUsage", ChangeLogSchemas.ComputerUsage },
			{ "ManicTime/Documents", ChangeLogSchemas.Document },
			{ "ManicTime/Tags", ChangeLogSchemas.Tag }
		};

		/// <summary>
		/// Keyed by schema type name; if two schemas shared a name, ToDictionary would throw during
		/// type initialization.
		/// </summary>
		private static readonly Dictionary< string, string > _timelineTypeBySchemaName = _schemaByTimelineType
			.ToDictionary( a => a.Value.Type.Name, a => a.Key );

		private static readonly Dictionary< string, ChangeLogSchema > _baseSchemaByGenericTimelineType = new Dictionary< string, ChangeLogSchema >
		{
			{ "ManicTime/Generic/Group", ChangeLogSchemas.Group },
			{ "ManicTime/Generic/GroupList", ChangeLogSchemas.GroupList }
		};

		private static readonly Dictionary< string, string > _genericTimelineTypeByBaseSchemaName = _baseSchemaByGenericTimelineType
			.ToDictionary( a => a.Value.Type.Name, a => a.Key );

		public static ChangeLogSchema GetSchema( string typeName, string? genericTypeName )
		{
			if ( string.IsNullOrEmpty( typeName ) )
				return null!;

			var generic = _schemaByTimelineType.GetValueOrDefault( typeName );

			if ( generic == null )
			{
				var baseSchema = genericTypeName == null ? ChangeLogSchemas.Group : _baseSchemaByGenericTimelineType.GetValueOrDefault( genericTypeName );
				return baseSchema?.CreateInherited( typeName, new Version( 1, 0, 0, 0 ) )!;
			}

			// A known type is rejected when the caller's generic type name differs from its
			// schema's base type name.
			return genericTypeName != null && genericTypeName != generic.Type.BaseType!.Name ? null! : generic;
		}

		public static Tuple<string, string> GetTimelineTypeAndGenericType( string schemaName, string? baseSchemaName )
		{
			if ( schemaName == null ) throw new ArgumentNullException( nameof( schemaName ) );
			if ( baseSchemaName == null ) throw new ArgumentNullException( nameof( baseSchemaName ) );

			var genericTimelineType = _genericTimelineTypeByBaseSchemaName.GetValueOrDefault( baseSchemaName );

			if ( genericTimelineType == null )
				throw new ArgumentException( "Invalid base schema name ('" + baseSchemaName + "')." );

			var timelineType = _timelineTypeBySchemaName.GetValueOrDefault( schemaName );

			// A schema name with no legacy mapping is returned unchanged as the timeline type.
			return Tuple.Create( timelineType ?? schemaName, genericTimelineType );
		}
	}
}
