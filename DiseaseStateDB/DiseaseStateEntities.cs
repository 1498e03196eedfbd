/*
 * Entity Framework 6 context over five tables: patient types own states, states own affected
 * parameters, and each variable belongs to a module. OnModelCreating fixes the keys and links, and
 * the database schema is used as it stands, so a change to one of these classes has to match its
 * existing table. Each new context uses the connection string entry of its own name.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace DiseaseStateDB
{
    /// <summary>
    /// The configurator's database (DiseaseStateDB.sql), reached through the connection string
    /// named DiseaseStateEntities in the program's App.config.
    /// </summary>
    public class DiseaseStateEntities : DbContext
    {
        static DiseaseStateEntities()
        {
            // The schema comes from DiseaseStateDB.sql; EF never creates or alters it.
            Database.SetInitializer<DiseaseStateEntities>(null);
        }

        /// <summary>
        /// With the "name=" form, EF6 takes the connection only from that config entry and throws
        /// when the entry is missing, rather than falling back to a database of its own choosing.
        /// </summary>
        public DiseaseStateEntities()
            : base("name=DiseaseStateEntities")
        {
        }

        public virtual DbSet<PatientTypes> PatientTypes { get; set; }
        public virtual DbSet<States> States { get; set; }
        public virtual DbSet<AffectedParameters> AffectedParameters { get; set; }
        public virtual DbSet<Variables> Variables { get; set; }
        public virtual DbSet<Modules> Modules { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tables are named as the classes.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();

            // A state needs a patient type and is found through PatientTypeID. Cascade delete is
            // off, so deleting a type does not delete its states along with it: they have to be
            // removed first.
            modelBuilder.Entity<PatientTypes>().HasKey(t => t.PatientTypeID)
                .HasMany(t => t.States).WithRequired().HasForeignKey(s => s.PatientTypeID).WillCascadeOnDelete(false);
            // The same for affected parameters under a state, through StateID, also without
            // cascade delete.
            modelBuilder.Entity<States>().HasKey(s => s.StateID)
                .HasMany(s => s.AffectedParameters).WithRequired().HasForeignKey(p => p.StateID).WillCascadeOnDelete(false);
            // VariableID here is a plain column: no navigation or foreign key links it to
            // Variables in this model.
            modelBuilder.Entity<AffectedParameters>().HasKey(p => p.AffectedParameterID);
            // Every variable needs a module, loaded through ModuleID. WithMany() with no argument
            // gives Modules no collection back to its variables.
            modelBuilder.Entity<Variables>().HasKey(v => v.VariableID)
                .HasRequired(v => v.Modules).WithMany().HasForeignKey(v => v.ModuleID).WillCascadeOnDelete(false);
            modelBuilder.Entity<Modules>().HasKey(m => m.ModuleID);
        }
    }
}
