/*
 * Builds, migrates, validates and advances career saves for one session. Create assembles a new
 * CareerState whose schemaVersion rises with each rule set the catalog enables. Validate checks a
 * state against the catalog, running a section check only when the version reaches that section.
 * Execute applies each command to a clone, not to the live state. It dispatches by kind, runs the
 * institution, room-position and population steps, appends a receipt and bumps the revision. It
 * validates the clone before swapping it in, so a refused or throwing command leaves the session
 * state untouched.
 */
using System;
using System.Linq;
namespace Bars.Gameplay;
public sealed partial class CareerSession
{
 /// <summary>
 /// The schema version starts at 1 to 4 from the first four catalog flags. Each later enabled
 /// section then overwrites it with its own number, so the result is the number of the last enabled
 /// section. Example: world rules plus health rules, and nothing after them, give 4 and then 9. The
 /// intake is completed before the world id is checked.
 /// </summary>
 public static CareerState Create(GameplayCatalog catalog,IntakeDraft intake,string role,string worldId,long now,int? populationMonth=null)
 {
 // Only these two role strings are accepted here and in Validate.
 if(role!="Inmate"&&role!="Officer")throw new ArgumentException("Unknown career role");
 var profile=intake.Complete(catalog,CharacterRules.NormalizeName);
 var name=CharacterRules.NormalizeName(intake.Name);
 if(string.IsNullOrWhiteSpace(worldId)||worldId.Length>96)throw new ArgumentException("Invalid world identity");
 // Officers get slot 21 and inmates slot 1. Validate requires PopulationRules.RoleForSlot of the
 // slot to give back the same role, so these numbers must stay in step with that mapping.
 int slot=role=="Officer"?21:1;var location=catalog.DefaultLocation(worldId,slot,role);
 // The clock window is 1,800,000 ms (30 minutes), the exact span Validate demands. discoveredRooms
 // starts with the starting location because Validate rejects a state whose list lacks the current
 // location.
 var created=new CareerState{schemaVersion=catalog.HasWorldRules?4:catalog.HasRoutineRules?3:catalog.HasCareerRules?2:1,loop=catalog.HasCareerRules?CreateLoop(catalog,role,1):null,routine=catalog.HasRoutineRules?CreateRoutine(catalog,1):null,catalogVersion=catalog.sourceVersion,catalogDigest=catalog.contentDigest,character=profile,careerId=Guid.NewGuid().ToString("N"),worldId=worldId,role=role,name=name,residentSlot=slot,locationId=location,assignmentId=catalog.DefaultAssignment(role),window=FixedClock.At(now,1800000L),discoveredRooms=new[]{location}};
 // The world section is built after the state object exists because CreateWorld receives the
 // partly built state.
 if(catalog.HasWorldRules)created.world=CreateWorld(catalog,created);
 // Population careers must be created with a month. RefreshPopulation runs at once with false as
 // its last argument; Execute passes WeatherClosesYard there.
 if(catalog.HasPopulationRules){if(populationMonth is null)throw new ArgumentException("Supply the Denver month when creating a population career");created.schemaVersion=5;created.population=CreatePopulation(catalog,created);RefreshPopulation(catalog,created,populationMonth.Value,false);}
 if(catalog.HasSocialRules){created.schemaVersion=6;created.social=CreateSocial(catalog,created);}
 if(catalog.HasInstitutionRules){created.schemaVersion=7;created.institution=CreateInstitution(catalog,created);}
 if(catalog.HasRoomRules){created.schemaVersion=8;created.room=CreateRoom(catalog,created);}
 if(catalog.HasHealthRules){created.schemaVersion=9;created.chart=CreateChart(catalog,created);}
 if(catalog.HasPersonRules){created.schemaVersion=10;created.person=CreatePerson(catalog,created);}
 // Besides the cell section, this writes the home cell id into the world section built earlier.
 if(catalog.HasCellRules){created.schemaVersion=11;created.cell=CreateCell(catalog,created);created.world.homeCellId=HomeRoom(catalog,created);}
 if(catalog.HasLongHorizonRules){created.schemaVersion=12;created.longHorizon=CreateLongHorizon(catalog,created);}
 if(catalog.HasCrewDisciplineRules){created.schemaVersion=13;created.crew=CreateCrew(catalog,created);}
 if(catalog.HasCrewLeadershipRules){created.schemaVersion=14;created.crewCommand=CreateCrewCommand(catalog,created);}
 if(catalog.HasStaffConductRules){created.schemaVersion=15;created.staffConduct=CreateStaffConduct(catalog,created);}
 if(catalog.HasPropertyRules){created.schemaVersion=16;created.property=CreateProperty(catalog,created);}
 if(catalog.HasLifeRules){created.schemaVersion=17;created.estate=CreateEstate(catalog,created);}
 if(catalog.HasFavourRules){created.schemaVersion=18;created.favour=CreateFavour(catalog,created);}
 if(catalog.HasYardRules){created.schemaVersion=19;created.yard=CreateYard(catalog,created);}
 if(catalog.HasFamilyRules){created.schemaVersion=20;created.family=CreateFamily(catalog,created);}
 if(catalog.HasAppointmentRules){created.schemaVersion=21;created.appointments=CreateAppointments(catalog,created);}
 if(catalog.HasIntoxicantRules){created.schemaVersion=22;created.intoxicants=CreateIntoxicants(catalog,created);}
 if(catalog.HasKinshipRules){created.schemaVersion=23;created.kinship=CreateKinship(catalog,created);}
 if(catalog.HasPregnancyRules){created.schemaVersion=24;created.pregnancy=CreatePregnancy(catalog,created);}
 if(catalog.HasHobbyCraftRules){created.schemaVersion=25;created.hobbyCraft=CreateHobbyCraft(catalog,created);}
 if(catalog.HasSideHustleRules){created.schemaVersion=26;created.sideHustles=CreateSideHustles(catalog,created);}
 if(catalog.HasCosmeticRules){created.schemaVersion=27;created.makeup=CreateMakeup();}
 return created;
 }
 /// <summary>
 /// Collapses a numbered segregation cell id into its range id; every other id comes back
 /// unchanged. The marker is 12 characters long, so Length == at+13 allows exactly one trailing
 /// character, and it must be 1, 2 or 3. Example: "segregation-east-range-cell-2" becomes
 /// "segregation-east-range", while "...-cell-12" and "...-cell-4" stay as they are.
 /// </summary>
 public static string MigrateRoomId(string id)
 {
 if(string.IsNullOrEmpty(id)||!id.StartsWith("segregation-",StringComparison.Ordinal))return id;
 int at=id.IndexOf("-range-cell-",StringComparison.Ordinal);
 return at>0&&id.Length==at+13&&id[^1]>='1'&&id[^1]<='3'?id[..at]+"-range":id;
 }
 /// <summary>
 /// Rewrites every stored room reference with MigrateRoomId; a null state is ignored.
 /// </summary>
 public static void MigrateRoomIds(CareerState s)
 {
 if(s==null)return;
 s.locationId=MigrateRoomId(s.locationId);
 // The list is rebuilt only when some id changes. Distinct is needed because cells 1 to 3 of one
 // range collapse to the same id, and Validate rejects duplicate discovered rooms.
 if(s.discoveredRooms!=null&&s.discoveredRooms.Any(id=>MigrateRoomId(id)!=id))s.discoveredRooms=s.discoveredRooms.Select(MigrateRoomId).Distinct().ToArray();
 if(s.loop!=null)s.loop.segregationReturnLocationId=MigrateRoomId(s.loop.segregationReturnLocationId);
 if(s.room?.simulation!=null)s.room.simulation.locationId=MigrateRoomId(s.room.simulation.locationId);
 if(s.person!=null)s.person.pendingCameraReviewRoomId=MigrateRoomId(s.person.pendingCameraReviewRoomId);
 }
 /// <summary>
 /// Version and catalog mismatches throw UnsupportedSaveVersionException; bad content throws
 /// ArgumentException. The version test comes first so that later sections are only read on
 /// supported saves.
 /// </summary>
 public static void Validate(GameplayCatalog catalog,CareerState s)
 {
 if(s==null||s.schemaVersion<1||s.schemaVersion>27)throw new UnsupportedSaveVersionException();
 if(s.catalogVersion!=catalog.sourceVersion||s.catalogDigest!=catalog.contentDigest)throw new UnsupportedSaveVersionException();
 // momentIndex may reach 4 on version 1 and 5 from version 2. Discipline runs from 0 to 10. At
 // most 161 distinct known rooms may be discovered, and they must include the current location. At
 // most 128 receipts are allowed, the same cap Execute keeps with TakeLast.
 if((s.role!="Inmate"&&s.role!="Officer")||s.role!=PopulationRules.RoleForSlot(s.residentSlot)||string.IsNullOrWhiteSpace(s.careerId)||s.careerId.Length>MaxStaffLabel||string.IsNullOrWhiteSpace(s.worldId)||s.worldId.Length>96||string.IsNullOrWhiteSpace(s.name)||s.mode!="offline"||s.character==null||CharacterRules.NormalizeName(s.name)!=s.name||catalog.Room(s.locationId)==null||catalog.Assignment(s.assignmentId)?.role!=s.role||s.day<1||s.day>MaxCrewCounter||s.momentIndex<0||s.momentIndex>(s.schemaVersion==1?4:5)||s.revision<0||s.xp<0||s.credits<0||s.actionsTaken<0||s.health<0||s.health>MaxOwnedItems||s.stamina<0||s.stamina>MaxOwnedItems||s.discipline<0||s.discipline>10||s.meters==null||s.work==null||s.discoveredRooms==null||s.discoveredRooms.Length>161||s.discoveredRooms.Any(id=>catalog.Room(id)==null)||!s.discoveredRooms.Contains(s.locationId)||s.discoveredRooms.Distinct().Count()!=s.discoveredRooms.Length||s.receipts==null||s.receipts.Length>128)throw new ArgumentException("Invalid career state");
 // A window schema above 2 is refused before FixedClock.Normalize runs on the window.
 if(s.window?.schemaVersion>2)throw new UnsupportedSaveVersionException();
 FixedClock.Normalize(s.window);
 // After normalization the window must span exactly 30 minutes, and each of the six meters must
 // lie in 0 to 99.
 if(s.window.deadlineEpochMillis-s.window.startedAtEpochMillis!=1800000L||new[]{s.meters.respect,s.meters.trust,s.meters.integrity,s.meters.heat,s.meters.resolve,s.meters.purpose}.Any(v=>v<0||v>99))throw new ArgumentException("Invalid career clock or meters");
 s.character.Validate(catalog);
 // Each receipt's revision must lie in 1 to the state revision, and command ids must be unique.
 // Uniqueness lets Execute find at most one prior receipt when a command is replayed. The argument
 // length limit widens to MaxCrewNotice from version 3.
 if(s.receipts.Any(r=>r==null||!FixedClock.ValidActionId(r.commandId)||r.revision<1||r.revision>s.revision||string.IsNullOrEmpty(r.kind)||r.kind.Length>32||r.argument==null||r.argument.Length>(s.schemaVersion>=3?MaxCrewNotice:128)||r.message?.Length>MaxCrewNotice)||s.receipts.Select(r=>r.commandId).Distinct().Count()!=s.receipts.Length)throw new ArgumentException("Invalid receipt journal");
 if(s.schemaVersion>=2)ValidateLoop(catalog,s);
 if(s.schemaVersion>=3)ValidateRoutine(catalog,s);
 if(s.schemaVersion>=4)ValidateWorld(catalog,s);
 if(s.schemaVersion>=5)ValidatePopulation(catalog,s);
 if(s.schemaVersion>=6)ValidateSocial(catalog,s);
 if(s.schemaVersion>=7)ValidateInstitution(catalog,s);
 if(s.schemaVersion>=8)ValidateRoom(catalog,s);
 if(s.schemaVersion>=9)ValidateChart(catalog,s);
 if(s.schemaVersion>=10)ValidatePerson(catalog,s);
 if(s.schemaVersion>=11)ValidateCell(catalog,s);
 if(s.schemaVersion>=12)ValidateLongHorizon(catalog,s);
 if(s.schemaVersion>=13)ValidateCrew(catalog,s);
 if(s.schemaVersion>=14)ValidateCrewCommand(catalog,s);
 if(s.schemaVersion>=15)ValidateStaffConduct(catalog,s);
 if(s.schemaVersion>=16)ValidateProperty(catalog,s);
 if(s.schemaVersion>=17)ValidateEstate(catalog,s);
 if(s.schemaVersion>=18)ValidateFavour(catalog,s);
 if(s.schemaVersion>=19)ValidateYard(catalog,s);
 if(s.schemaVersion>=20)ValidateFamily(catalog,s);
 if(s.schemaVersion>=21)ValidateAppointments(catalog,s);
 if(s.schemaVersion>=26)ValidateSideHustles(catalog,s);
 if(s.schemaVersion>=22)ValidateIntoxicants(catalog,s);
 if(s.schemaVersion>=23)ValidateKinship(catalog,s);
 if(s.schemaVersion>=24)ValidatePregnancy(catalog,s);
 if(s.schemaVersion>=25)ValidateHobbyCraft(catalog,s);
 if(s.schemaVersion>=27)ValidateMakeup(catalog,s);
 // Officer attendance is checked for every schema version.
 ValidateOfficerAttendance(s);
 }
 /// <summary>
 /// Returns a deep clone, so callers cannot change the live state through the snapshot.
 /// </summary>
 public CareerState Snapshot()=>Clone(state);
 /// <summary>
 /// Level is derived from xp through the catalog. When no receipt exists, lastReceipt falls back to
 /// a fixed message. Meters, character and rooms are copied rather than shared.
 /// </summary>
 public CareerView View()=>new()
 {
 name=state.name,role=state.role,locationId=state.locationId,residentSlot=state.residentSlot,
 assignmentId=state.assignmentId,day=state.day,momentIndex=state.momentIndex,level=catalog.LevelForXp(state.xp),credits=state.credits,
 health=state.health,stamina=state.stamina,discipline=state.discipline,revision=state.revision,
 lastReceipt=state.receipts.LastOrDefault()?.message??"No gameplay command filed yet.",
 deadline=state.window.deadlineEpochMillis,meters=state.meters.Copy(),
 character=state.character.Copy(),discoveredRooms=(string[])state.discoveredRooms.Clone(),loop=LoopView(),routine=RoutineView(),world=WorldView(),population=PopulationView(),institution=InstitutionView(),room=RoomView(),chart=ChartView(),person=PersonView(),cell=CellView(),longHorizon=LongHorizonView(),crew=CrewView(),crewCommand=CrewCommandView(),staffConduct=StaffConductView(),@property=PropertyView(),estate=EstateView(),favour=FavourView(),coat=CoatView(),yard=YardView(),family=FamilyView(),appointments=AppointmentView(),intoxicants=IntoxicantView(),kinship=KinshipView(),pregnancy=PregnancyView(),hobbyCraft=HobbyCraftView(),sideHustles=SideHustleView(),makeup=MakeupView(),weather=WeatherView()};
 /// <summary>
 /// Checks run in this order: id and argument shape, then replay of a known id, then the revision,
 /// then the estate gate, then a pending room silence. Because replay comes before the revision
 /// test, retrying an applied command returns Duplicate with its stored receipt even though the
 /// revision has since moved on.
 /// </summary>
 public CommandResult Execute(string id,long expectedRevision,string kind,string argument,CareerCommandTime time=null)
 {
 if(!FixedClock.ValidActionId(id)||argument==null||argument.Length>(state.schemaVersion>=3?MaxCrewNotice:128))return Result(CommandStatus.Invalid,"Invalid command.");
 var previous=state.receipts.FirstOrDefault(r=>r.commandId==id);
 // Same id with a different kind or argument is a ConflictingReplay. The lookup only covers
 // receipts still kept in the journal.
 if(previous!=null)return previous.kind!=kind||previous.argument!=argument?Result(CommandStatus.ConflictingReplay,"That command ID already belongs to another request."):new CommandResult{status=CommandStatus.Duplicate,message=previous.message,receipt=CopyReceipt(previous)};
 if(expectedRevision!=state.revision)return Result(CommandStatus.StaleRevision,"The career changed. Refresh before retrying.");
 // Supplied weather is stored on the session before the gate runs, so it stays even if the command
 // is then refused.
 if(time?.weather!=null)weather=time.weather;
 var weatherConflict=EstateGate(kind);
 if(weatherConflict!=null)return weatherConflict;
 // While an incident's silence deadline has passed, only room-silence itself may run.
 if(kind!="room-silence"&&PendingRoomSilence(state,time))return Result(CommandStatus.Forbidden,"The unanswered incident reached its deadline. Resolve its saved silence response before taking another action.");
 // All changes go to the clone next. heard and felt are emptied so nothing from an earlier command
 // carries over.
 var next=Clone(state);heard.Clear();felt.Clear();
 // Health and recovery turns are captured before the command for ChartTransition to compare
 // against.
 int oldHealth=state.health;
 int oldRecovery=state.loop?.recoveryTurns??0;
 string message;
 FightRecord fight=null;
 switch(kind)
 {
 // This only checks the preconditions. The actual initialization happens after the switch, where
 // RefreshPopulation gets time.denverMonth. It is refused once seasonalMonth is non-zero.
 case "refresh-population":
 if(next.population==null||argument!=""||time==null)return Result(CommandStatus.Invalid,"Population refresh requires the authority calendar and no argument.");
 if(next.population.seasonalMonth!=0)return Result(CommandStatus.Forbidden,"The population is already initialized; normal gameplay advances it.");
 message="Institution population initialized at this schedule moment. No earlier history was invented.";break;
 // The target must exist, admit this role and adjoin the current room. Loop recovery, segregation
 // or emergency travel rules can still block it. A move costs 2 stamina, floored at 0, and adds
 // the room to discovered rooms without duplicates.
 case "move":var target=catalog.Room(argument);if(target==null||!target.accessibleTo.Contains(state.role)||!catalog.Room(state.locationId).connectedLocationIds.Contains(argument))return Result(CommandStatus.Forbidden,"This is not an available adjoining room.");if(next.loop!=null&&(next.loop.recoveryTurns>0||next.loop.segregationTurns>0||!EmergencyRules.CanTravel(catalog,next.loop.operations,catalog.Room(state.locationId),target,state.role)))return Result(CommandStatus.Forbidden,AppointmentHoldNotice);next.locationId=argument;next.stamina=Math.Max(0,next.stamina-2);AdvanceWorldAction(next);next.discoveredRooms=next.discoveredRooms.Concat(new[]{argument}).Distinct().ToArray();message="Entered "+target.shortName+".";break;
 case "assignment":
 var assignment=catalog.Assignment(argument);
 // Eligibility uses the current level, action count and the meter named by the assignment's
 // qualification axis.
 if(assignment==null||assignment.role!=state.role||!catalog.AssignmentEligible(argument,catalog.LevelForXp(state.xp),state.actionsTaken,state.meters.Get(assignment.qualificationAxis),false))return Result(CommandStatus.Forbidden,"Your record does not yet qualify for this assignment.");
 next.assignmentId=argument;message="Assigned to "+assignment.name+". Report to "+catalog.Room(assignment.primaryLocationId).shortName+".";break;
 default:
 // Kinds that match none of the named commands fall through to ApplyLoop.
 var roomResult=kind=="walk-room"||kind=="react-room"||kind=="room-silence"?ApplyRoom(next,id,kind,argument,time):kind=="serving-line"?ApplyServingLine(next,argument):kind=="meal"||kind=="buy-food"?ApplyRoutine(next,kind,argument):kind=="sick-call"?ApplySickCall(next,argument):kind=="person-action"?ApplyPerson(next,id,argument,time):kind=="lifetime-action"?ApplyLifetime(next,id,argument,time):kind==StaffConductCommand?ApplyStaffConduct(next,id,argument):kind==PropertyCommand?ApplyProperty(next,argument,time):kind==WillCommand?ApplyWill(next,argument):kind==CloseEstateCommand?ApplyCloseEstate(next,argument):kind==BumCommand?ApplyBum(next,argument):kind==CoatCommand?ApplyCoat(next,argument):kind==YardCommand?ApplyYard(next,argument):kind==FamilyCommand?ApplyFamily(next,argument):kind==AppointmentCommand?ApplyAppointment(next,argument):kind==IntoxicantCommand?ApplyIntoxicant(next,argument):kind==KinCommand?ApplyKin(next,argument):kind==CraftCommand?ApplyCraft(next,argument):kind==HustleCommand?ApplyHustle(next,argument,time):kind==MakeupCommand?ApplyMakeup(next,argument):kind==LoanCommand?ApplyLoan(next,argument,time):kind=="crew-rule"?ApplyCrewRule(next,id,argument):kind=="crew-order"?ApplyCrewOrder(next,id,argument,time):kind=="organization"?ApplyOrganization(next,argument):kind=="buy-property"?ApplyCommissary(next,argument):kind=="report-answer"?ApplyReportAnswer(next,argument,time):ApplyLoop(next,id,kind,argument,time);
 // Any status other than Applied returns here, before the clone is committed.
 if(roomResult.status!=CommandStatus.Applied)return roomResult;message=roomResult.message;fight=roomResult.fight;break;
 }
 // For these kinds ChartTransition compares old health and recovery with the clone. A non-null
 // result is returned instead of committing.
 if(ChartTransitionCommands.Contains(kind))
 {
 var presentation=ChartTransition(next,oldHealth,oldRecovery,ref message);if(presentation!=null)return presentation;
 }
 message=ApplyInstitution(catalog,next,kind,message);
 EnsureRoomPosition(catalog,next);
 if(next.population!=null)
 {
 // The month comes from the caller's calendar, or else from the saved population. Zero means the
 // population was never initialized, which is why refresh-population must run first.
 int month=time?.denverMonth??next.population.seasonalMonth;if(month==0)return Result(CommandStatus.Invalid,"Initialize the population with the authority calendar before taking an action.");
 RefreshPopulation(catalog,next,month,WeatherClosesYard(weather));
 }
 // checked makes a revision overflow throw instead of wrapping.
 next.revision=checked(next.revision+1);
 var receipt=new CommandReceipt{commandId=id,kind=kind,argument=argument,message=message,revision=next.revision};
 // The journal keeps only the newest 128 receipts, matching Validate's limit.
 next.receipts=next.receipts.Concat(new[]{receipt}).TakeLast(128).ToArray();
 // If the clone fails validation, the exception leaves the live state unchanged.
 Validate(catalog,next);
 // Sounds and haptics are computed from the old and new states while both still exist.
 var sounds=Heard(state,next,kind,argument,out var haptics);
 state=next;
 return new CommandResult{status=CommandStatus.Applied,message=message,receipt=CopyReceipt(receipt),fight=fight,sounds=sounds,haptics=haptics};
 }
 CommandResult Result(CommandStatus status,string message)=>new(){status=status,message=message};
 static CommandReceipt CopyReceipt(CommandReceipt r)=>new(){commandId=r.commandId,kind=r.kind,argument=r.argument,message=r.message,revision=r.revision};
 /// <summary>
 /// Sections for versions 7 and up are copied only when the version reaches them, otherwise set to
 /// null. Loop through social are copied whenever present. Work and officer attendance pass through
 /// their normalizers during the copy.
 /// </summary>
 static CareerState Clone(CareerState s)=>new(){schemaVersion=s.schemaVersion,catalogVersion=s.catalogVersion,catalogDigest=s.catalogDigest,mode=s.mode,character=s.character.Copy(),careerId=s.careerId,worldId=s.worldId,role=s.role,name=s.name,locationId=s.locationId,assignmentId=s.assignmentId,residentSlot=s.residentSlot,day=s.day,momentIndex=s.momentIndex,xp=s.xp,credits=s.credits,actionsTaken=s.actionsTaken,health=s.health,stamina=s.stamina,discipline=s.discipline,revision=s.revision,meters=s.meters.Copy(),window=s.window.Copy(),work=WorkRules.Normalize(s.work),discoveredRooms=(string[])s.discoveredRooms.Clone(),receipts=s.receipts.Select(CopyReceipt).ToArray(),loop=s.loop?.Copy(),routine=s.routine?.Copy(),world=s.world?.Copy(),population=s.population?.Copy(),social=s.social?.Copy(),institution=s.schemaVersion>=7?s.institution?.Copy():null,room=s.schemaVersion>=8?s.room?.Copy():null,chart=s.schemaVersion>=9?s.chart?.Copy():null,person=s.schemaVersion>=10?s.person?.Copy():null,cell=s.schemaVersion>=11?s.cell?.Copy():null,longHorizon=s.schemaVersion>=12?s.longHorizon?.Copy():null,crew=s.schemaVersion>=13?s.crew?.Copy():null,crewCommand=s.schemaVersion>=14?s.crewCommand?.Copy():null,staffConduct=s.schemaVersion>=15?s.staffConduct?.Copy():null,@property=s.schemaVersion>=16?s.property?.Copy():null,estate=s.schemaVersion>=17?s.estate?.Copy():null,favour=s.schemaVersion>=18?s.favour?.Copy():null,yard=s.schemaVersion>=19?s.yard?.Copy():null,family=s.schemaVersion>=20?s.family?.Copy():null,appointments=s.schemaVersion>=21?s.appointments?.Copy():null,intoxicants=s.schemaVersion>=22?s.intoxicants?.Copy():null,kinship=s.schemaVersion>=23?s.kinship?.Copy():null,pregnancy=s.schemaVersion>=24?s.pregnancy?.Copy():null,hobbyCraft=s.schemaVersion>=25?s.hobbyCraft?.Copy():null,sideHustles=s.schemaVersion>=26?s.sideHustles?.Copy():null,makeup=s.schemaVersion>=27?s.makeup?.Copy():null,officerAttendance=OfficerAttendanceRules.Normalize(s.officerAttendance)};
 /// <summary>
 /// Commands after which Execute runs ChartTransition.
 /// </summary>
 static readonly string[] ChartTransitionCommands={"move","walk-room","react-room","room-silence","serving-line","treatment","segregation","property"};
 static readonly string[] CrewInfractions={"","LIGHT","MEDIUM","HEAVY"};
 static readonly string[] CrewDebriefStages={"NONE","APPROACHED","COMPLETE","ABANDONED"};
 static readonly string[] LifetimeStatuses={"ACTIVE","RELEASED_BY_COURT","ESCAPED","RETIRED","DISCHARGED","JOB_ABANDONED"};
 static readonly string[] OfficerClosings={"RETIRED","DISCHARGED","JOB_ABANDONED"};
 static readonly int[] GreenLightRewards={25,50,100,250};
 static readonly string[] Privileges={"COMMISSARY","VISITS","PHONE","RECREATION","PROGRAMS"};
 static readonly string[] WorldResultCommands={"move","person-action","property","treatment","organization","react-room","room-silence","segregation","serving-line","walk-room"};
 /// <summary>
 /// Pairs of approach id and the label shown for it.
 /// </summary>
 static readonly (string id,string label)[] StaffApproaches={("SMALL_FAVOUR","Do them a small favour"),("COMPROMISE","Get them to bend something"),("CASH","Offer money (400)")};
 /// <summary>
 /// These helpers all require a non-null value no longer than max. With required set, the plain
 /// variants reject empty strings and the Visible variants also reject whitespace-only strings.
 /// </summary>
 internal static bool BoundedText(string v,int max,bool required=false)=>v!=null&&v.Length<=max&&(!required||v.Length>0);
 internal static bool BoundedLabel(string v,int max,bool required=false)=>v!=null&&v.Length<=max&&(!required||v.Length>0);
 internal static bool BoundedNote(string v,int max,bool required=false)=>v!=null&&v.Length<=max&&(!required||v.Length>0);
 internal static bool BoundedVisibleText(string v,int max,bool required=false)=>v!=null&&v.Length<=max&&(!required||!string.IsNullOrWhiteSpace(v));
 internal static bool BoundedField(string v,int max,bool required=false)=>v!=null&&v.Length<=max&&(!required||v.Length>0);
 internal static bool BoundedVisibleLabel(string v,int max,bool required=false)=>v!=null&&v.Length<=max&&(!required||!string.IsNullOrWhiteSpace(v));
 internal static bool BoundedVisibleValue(string value,int max,bool required=false)=>value!=null&&value.Length<=max&&(!required||!string.IsNullOrWhiteSpace(value));
 /// <summary>
 /// Same as the plain helpers with required set to true.
 /// </summary>
 internal static bool NonEmptyWithin(string v,int max)=>v!=null&&v.Length>0&&v.Length<=max;
}
