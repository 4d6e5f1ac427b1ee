//! Native timeline store for Almetec.Core.Timeline: commits, branches, objects and containers of
//! timeline repositories, kept in one SQLite file per store, behind the `xtr_timeline_*` C exports.
#![allow(clippy::missing_safety_doc)]

use rusqlite::{params, Connection, OptionalExtension, Row, Transaction, TransactionBehavior};
use std::cell::RefCell;
use std::collections::{BTreeMap, BTreeSet, HashSet};
use std::panic::{catch_unwind, AssertUnwindSafe};
use std::path::{Path, PathBuf};
use std::sync::atomic::{AtomicU64, Ordering};
use std::sync::{Arc, Mutex, MutexGuard};
use std::{fs, ptr, slice, time::Duration};

#[repr(C)]
#[derive(Clone, Copy)]
pub struct Slice {
    data: *const u8,
    len: usize,
}

#[repr(C)]
pub struct Buf {
    data: *mut u8,
    len: usize,
    cap: usize,
}

#[repr(C)]
pub struct NewObject {
    identity_id: Slice,
    format: Slice,
    payload: Slice,
}

#[repr(C)]
pub struct CommitRequest {
    branch_uuid: Slice,
    expected_head: Slice,
    has_expected_head: u8,
    tier: i32,
    message: Slice,
    has_message: u8,
    description: Slice,
    has_description: u8,
    turn_id: Slice,
    has_turn_id: u8,
    step_id: Slice,
    has_step_id: u8,
    conversation_id: Slice,
    has_conversation_id: u8,
    new_objects: *const NewObject,
    new_objects_len: usize,
    reused_object_uuids: *const Slice,
    reused_object_uuids_len: usize,
    container_format: Slice,
    container_data: Slice,
    has_container: u8,
}

#[repr(C)]
pub struct CommitOutcome {
    commit_uuid: Buf,
    branch_uuid: Buf,
    new_branch_uuid: Buf,
    new_branch_name: Buf,
    forked: u8,
}

#[repr(C)]
pub struct CommitRecord {
    uuid: Buf,
    repository_uuid: Buf,
    branch_uuid: Buf,
    prev_uuid: Buf,
    has_prev_uuid: u8,
    tier: i32,
    message: Buf,
    has_message: u8,
    description: Buf,
    has_description: u8,
    turn_id: Buf,
    has_turn_id: u8,
    step_id: Buf,
    has_step_id: u8,
    conversation_id: Buf,
    has_conversation_id: u8,
    created_at: Buf,
}

#[repr(C)]
pub struct ObjectRecord {
    object_uuid: Buf,
    identity_id: Buf,
    format: Buf,
    payload: Buf,
    found: u8,
}

#[repr(C)]
pub struct ContainerRecord {
    container_uuid: Buf,
    commit_uuid: Buf,
    format: Buf,
    data: Buf,
    found: u8,
}

#[repr(C)]
pub struct BranchRecord {
    branch_uuid: Buf,
    head_uuid: Buf,
    has_head: u8,
}

#[repr(C)]
pub struct BranchListRecord {
    branch_uuid: Buf,
    name: Buf,
    head_uuid: Buf,
    has_head: u8,
}

#[repr(C)]
pub struct List<T> {
    records: *mut T,
    len: usize,
}

#[repr(C)]
pub struct GcOptions {
    protect_conversation_ids: *const Slice,
    protect_conversation_ids_len: usize,
    protect_turn_ids: *const Slice,
    protect_turn_ids_len: usize,
    protect_created_after: Slice,
    has_protect_created_after: u8,
}

#[repr(C)]
pub struct GcReport {
    deleted_checkpoints: usize,
    deleted_objects: usize,
    rewound_branches: usize,
}

#[repr(C)]
pub struct DeleteCommitsReport {
    deleted_commits: usize,
    deleted_objects: usize,
    deleted_containers: usize,
    skipped: usize,
}

#[repr(C)]
pub struct RepositoryStats {
    object_bytes: u64,
    container_bytes: u64,
    total_bytes: u64,
    commits: usize,
    checkpoints: usize,
    objects: usize,
    containers: usize,
}

const OK: i32 = 0;
const NULL_ARGUMENT: i32 = 1;
const INVALID_UTF8: i32 = 2;
const INVALID_HANDLE: i32 = 3;
const INVALID_ARGUMENT: i32 = 4;
const NOT_FOUND: i32 = 5;
const SQLITE: i32 = 10;
const IO: i32 = 11;
const MIGRATION: i32 = 13;
const DATA_DIR_UNAVAILABLE: i32 = 14;
const EXPECTED_HEAD_REPOSITORY: i32 = 15;
const REUSED_OBJECT_REPOSITORY: i32 = 16;
const DUPLICATE_IDENTITY: i32 = 17;
const CHECKPOINT_NOT_HEAD: i32 = 18;
const NOT_CHECKPOINT: i32 = 19;
const MISSING_GC_FILTER: i32 = 20;
const PANIC: i32 = 100;

struct E(i32, String);
type R<T> = Result<T, E>;

impl From<rusqlite::Error> for E {
    fn from(e: rusqlite::Error) -> Self {
        E(SQLITE, e.to_string())
    }
}

impl From<std::io::Error> for E {
    fn from(e: std::io::Error) -> Self {
        E(IO, e.to_string())
    }
}

fn fail<T>(code: i32, message: impl Into<String>) -> R<T> {
    Err(E(code, message.into()))
}

thread_local!(static LAST_ERROR: RefCell<String> = RefCell::new(String::new()));

fn run(f: impl FnOnce() -> R<()>) -> i32 {
    let E(code, message) = match catch_unwind(AssertUnwindSafe(f)) {
        Ok(Ok(())) => return OK,
        Ok(Err(e)) => e,
        Err(_) => E(PANIC, "timeline store panicked".into()),
    };
    LAST_ERROR.with(|l| *l.borrow_mut() = message);
    code
}

unsafe fn put<T>(out: *mut T, value: T) -> R<()> {
    if out.is_null() {
        return fail(NULL_ARGUMENT, "output pointer is null");
    }
    out.write(value);
    Ok(())
}

unsafe fn items<'a, T>(data: *const T, len: usize) -> R<&'a [T]> {
    if len == 0 {
        Ok(&[])
    } else if data.is_null() {
        fail(NULL_ARGUMENT, "pointer is null but length is not zero")
    } else {
        Ok(slice::from_raw_parts(data, len))
    }
}

unsafe fn text<'a>(s: Slice) -> R<&'a str> {
    std::str::from_utf8(items(s.data, s.len)?).map_err(|_| E(INVALID_UTF8, "argument is not valid UTF-8".into()))
}

unsafe fn opt<'a>(s: Slice, has: u8) -> R<Option<&'a str>> {
    if has == 0 {
        Ok(None)
    } else {
        text(s).map(Some)
    }
}

unsafe fn texts<'a>(data: *const Slice, len: usize) -> R<Vec<&'a str>> {
    items(data, len)?.iter().map(|s| text(*s)).collect()
}

const NULL_BUF: Buf = Buf { data: ptr::null_mut(), len: 0, cap: 0 };

fn buf(v: impl Into<Vec<u8>>) -> Buf {
    let mut v = std::mem::ManuallyDrop::new(v.into());
    if v.capacity() == 0 {
        return NULL_BUF;
    }
    Buf { data: v.as_mut_ptr(), len: v.len(), cap: v.capacity() }
}

fn opt_buf(v: Option<String>) -> (Buf, u8) {
    v.map_or((NULL_BUF, 0), |v| (buf(v), 1))
}

unsafe fn free_buf(b: &Buf) {
    if !b.data.is_null() {
        drop(Vec::from_raw_parts(b.data, b.len, b.cap));
    }
}

fn list<T>(v: Vec<T>) -> List<T> {
    if v.is_empty() {
        return List { records: ptr::null_mut(), len: 0 };
    }
    let len = v.len();
    List { records: Box::into_raw(v.into_boxed_slice()) as *mut T, len }
}

trait Free {
    unsafe fn free(&self);
}

macro_rules! free_fields {
    ($t:ty: $($f:ident),*) => {
        impl Free for $t {
            unsafe fn free(&self) {
                $(free_buf(&self.$f);)*
            }
        }
    };
}

free_fields!(CommitRecord: uuid, repository_uuid, branch_uuid, prev_uuid, message, description, turn_id, step_id, conversation_id, created_at);
free_fields!(ObjectRecord: object_uuid, identity_id, format, payload);
free_fields!(ContainerRecord: container_uuid, commit_uuid, format, data);
free_fields!(BranchListRecord: branch_uuid, name, head_uuid);

unsafe fn free_list<T: Free>(l: List<T>) {
    if !l.records.is_null() {
        for r in Box::from_raw(slice::from_raw_parts_mut(l.records, l.len)).iter() {
            r.free();
        }
    }
}

type Store = Arc<Mutex<Connection>>;
static STORES: Mutex<BTreeMap<u64, Store>> = Mutex::new(BTreeMap::new());
static NEXT_HANDLE: AtomicU64 = AtomicU64::new(1);

fn lock<T>(m: &Mutex<T>) -> MutexGuard<'_, T> {
    m.lock().unwrap_or_else(|e| e.into_inner())
}

fn with<T>(h: u64, f: impl FnOnce(&mut Connection) -> R<T>) -> R<T> {
    let store = lock(&STORES).get(&h).cloned();
    let store = store.ok_or_else(|| E(INVALID_HANDLE, format!("unknown store handle {h}")))?;
    let mut c = lock(&store);
    f(&mut c)
}

unsafe fn register(c: Connection, out: *mut u64) -> R<()> {
    let h = NEXT_HANDLE.fetch_add(1, Ordering::Relaxed);
    lock(&STORES).insert(h, Arc::new(Mutex::new(c)));
    put(out, h)
}

const SCHEMA: &str = "BEGIN IMMEDIATE;
CREATE TABLE IF NOT EXISTS repositories(uuid TEXT PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS branches(uuid TEXT PRIMARY KEY, repository_uuid TEXT NOT NULL, name TEXT NOT NULL, head_uuid TEXT);
CREATE TABLE IF NOT EXISTS commits(uuid TEXT PRIMARY KEY, repository_uuid TEXT NOT NULL, branch_uuid TEXT NOT NULL,
  prev_uuid TEXT, tier INTEGER NOT NULL, message TEXT, description TEXT, turn_id TEXT, step_id TEXT,
  conversation_id TEXT, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS objects(uuid TEXT PRIMARY KEY, repository_uuid TEXT NOT NULL, identity_id TEXT NOT NULL,
  format TEXT NOT NULL, payload BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS commit_objects(commit_uuid TEXT NOT NULL, object_uuid TEXT NOT NULL, PRIMARY KEY(commit_uuid, object_uuid));
CREATE TABLE IF NOT EXISTS containers(uuid TEXT PRIMARY KEY, commit_uuid TEXT NOT NULL UNIQUE, format TEXT NOT NULL, data BLOB NOT NULL);
CREATE INDEX IF NOT EXISTS commits_prev ON commits(prev_uuid);
CREATE INDEX IF NOT EXISTS commit_objects_object ON commit_objects(object_uuid);
PRAGMA user_version = 1;
COMMIT;";

fn migrate(c: &Connection) -> R<()> {
    let version: i64 = c.query_row("PRAGMA user_version", [], |r| r.get(0))?;
    if version > 1 {
        return fail(MIGRATION, format!("store schema version {version} is newer than this library"));
    }
    c.query_row("PRAGMA journal_mode = WAL", [], |_| Ok(()))?;
    if version == 0 {
        c.execute_batch(SCHEMA)?;
    }
    Ok(())
}

fn connect(path: Option<&Path>) -> R<Connection> {
    let c = match path {
        Some(p) => {
            if let Some(dir) = p.parent().filter(|d| !d.as_os_str().is_empty()) {
                fs::create_dir_all(dir)?;
            }
            Connection::open(p)?
        }
        None => Connection::open_in_memory()?,
    };
    c.busy_timeout(Duration::from_secs(30))?;
    migrate(&c).map_err(|e| E(MIGRATION, format!("store migration failed: {}", e.1)))?;
    Ok(c)
}

fn write_tx(c: &mut Connection) -> R<Transaction<'_>> {
    Ok(c.transaction_with_behavior(TransactionBehavior::Immediate)?)
}

fn uuid_arg(s: &str) -> R<String> {
    let l = s.to_ascii_lowercase();
    let ok = l.len() == 36
        && l.char_indices().all(
            |(i, ch)| {
                if [8, 13, 18, 23].contains(&i) {
                    ch == '-'
                } else {
                    ch.is_ascii_hexdigit()
                }
            },
        );
    if ok {
        Ok(l)
    } else {
        fail(INVALID_ARGUMENT, format!("not a uuid: {s}"))
    }
}

fn new_uuid(c: &Connection) -> R<String> {
    let mut b: Vec<u8> = c.query_row("SELECT randomblob(16)", [], |r| r.get(0))?;
    b[6] = b[6] & 0x0f | 0x40;
    b[8] = b[8] & 0x3f | 0x80;
    let h: String = b.iter().map(|x| format!("{x:02x}")).collect();
    Ok(format!("{}-{}-{}-{}-{}", &h[..8], &h[8..12], &h[12..16], &h[16..20], &h[20..]))
}

/// Same folder as the C# TimelineRepositoryStorePaths: <local app data>/Almetec/timelines/<uuid>.db.
fn store_path(uuid: &str) -> R<PathBuf> {
    let var = |k: &str| std::env::var_os(k).map(PathBuf::from).filter(|p| p.is_absolute());
    let dir = if cfg!(windows) {
        var("LOCALAPPDATA")
    } else if cfg!(target_os = "macos") {
        var("HOME").map(|h| h.join("Library").join("Application Support"))
    } else {
        var("XDG_DATA_HOME").or_else(|| var("HOME").map(|h| h.join(".local").join("share")))
    };
    let dir = dir.ok_or_else(|| E(DATA_DIR_UNAVAILABLE, "no local data directory".into()))?;
    Ok(dir.join("Almetec").join("timelines").join(format!("{}.db", uuid_arg(uuid)?)))
}

fn import(bundle: &Path, target: &Path, new_uuid: &str) -> R<()> {
    if target.exists() {
        return fail(INVALID_ARGUMENT, format!("import target already exists: {}", target.display()));
    }
    if let Some(dir) = target.parent().filter(|d| !d.as_os_str().is_empty()) {
        fs::create_dir_all(dir)?;
    }
    fs::copy(bundle, target)?;
    let result = (|| {
        let mut c = connect(Some(target))?;
        let tx = write_tx(&mut c)?;
        let repos: Vec<String> =
            tx.prepare("SELECT uuid FROM repositories")?.query_map([], |r| r.get(0))?.collect::<Result<_, _>>()?;
        if repos.len() != 1 {
            return fail(INVALID_ARGUMENT, "a bundle must hold exactly one repository");
        }
        for table in ["branches", "commits", "objects"] {
            tx.execute(
                &format!("UPDATE {table} SET repository_uuid = ?1 WHERE repository_uuid = ?2"),
                [new_uuid, &repos[0]],
            )?;
        }
        tx.execute("UPDATE repositories SET uuid = ?1 WHERE uuid = ?2", [new_uuid, &repos[0]])?;
        Ok(tx.commit()?)
    })();
    if result.is_err() {
        for suffix in ["", "-wal", "-shm"] {
            let _ = fs::remove_file(format!("{}{suffix}", target.display()));
        }
    }
    result
}

fn need_repo(c: &Connection, repo: &str) -> R<()> {
    let found = c.query_row("SELECT 1 FROM repositories WHERE uuid = ?1", [repo], |_| Ok(())).optional()?;
    found.ok_or_else(|| E(NOT_FOUND, format!("unknown repository {repo}")))
}

fn commit_repo(c: &Connection, commit: &str) -> R<String> {
    let repo = c.query_row("SELECT repository_uuid FROM commits WHERE uuid = ?1", [commit], |r| r.get(0)).optional()?;
    repo.ok_or_else(|| E(NOT_FOUND, format!("unknown commit {commit}")))
}

const COMMIT_COLUMNS: &str =
    "c.uuid, c.repository_uuid, c.branch_uuid, c.prev_uuid, c.tier, c.message, c.description, \
                              c.turn_id, c.step_id, c.conversation_id, c.created_at";

fn commit_row(r: &Row) -> rusqlite::Result<CommitRecord> {
    let (prev_uuid, has_prev_uuid) = opt_buf(r.get(3)?);
    let (message, has_message) = opt_buf(r.get(5)?);
    let (description, has_description) = opt_buf(r.get(6)?);
    let (turn_id, has_turn_id) = opt_buf(r.get(7)?);
    let (step_id, has_step_id) = opt_buf(r.get(8)?);
    let (conversation_id, has_conversation_id) = opt_buf(r.get(9)?);
    Ok(CommitRecord {
        uuid: buf(r.get::<_, String>(0)?),
        repository_uuid: buf(r.get::<_, String>(1)?),
        branch_uuid: buf(r.get::<_, String>(2)?),
        prev_uuid,
        has_prev_uuid,
        tier: r.get(4)?,
        message,
        has_message,
        description,
        has_description,
        turn_id,
        has_turn_id,
        step_id,
        has_step_id,
        conversation_id,
        has_conversation_id,
        created_at: buf(r.get::<_, String>(10)?),
    })
}

fn commits(c: &Connection, sql: &str, p: impl rusqlite::Params) -> R<Vec<CommitRecord>> {
    let mut st = c.prepare(&sql.replace("{cols}", COMMIT_COLUMNS))?;
    let rows = st.query_map(p, commit_row)?.collect::<Result<_, _>>()?;
    Ok(rows)
}

fn object_row(r: &Row) -> rusqlite::Result<ObjectRecord> {
    Ok(ObjectRecord {
        object_uuid: buf(r.get::<_, String>(0)?),
        identity_id: buf(r.get::<_, String>(1)?),
        format: buf(r.get::<_, String>(2)?),
        payload: buf(r.get::<_, Vec<u8>>(3)?),
        found: 1,
    })
}

const OBJECT_QUERY: &str = "SELECT o.uuid, o.identity_id, o.format, o.payload FROM commit_objects co \
                            JOIN objects o ON o.uuid = co.object_uuid WHERE co.commit_uuid = ?1";

/// Deletes the given commits of one repository: heads pointing at a deleted commit and children
/// of it move to its parent; objects and containers nothing references any more are dropped.
/// Returns (deleted commits, deleted objects, deleted containers, skipped, rewound branches).
fn remove(tx: &Transaction, repo: &str, uuids: &[&str]) -> R<(usize, usize, usize, usize, usize)> {
    let (mut commits, mut containers, mut skipped) = (0, 0, 0);
    let mut rewound = BTreeSet::new();
    for &u in uuids {
        let prev = tx
            .query_row("SELECT prev_uuid FROM commits WHERE uuid = ?1 AND repository_uuid = ?2", [u, repo], |r| {
                r.get::<_, Option<String>>(0)
            })
            .optional()?;
        let Some(prev) = prev else {
            skipped += 1;
            continue;
        };
        let mut st = tx.prepare("SELECT uuid FROM branches WHERE head_uuid = ?1")?;
        for b in st.query_map([u], |r| r.get::<_, String>(0))? {
            rewound.insert(b?);
        }
        tx.execute("UPDATE branches SET head_uuid = ?1 WHERE head_uuid = ?2", params![prev, u])?;
        tx.execute("UPDATE commits SET prev_uuid = ?1 WHERE prev_uuid = ?2", params![prev, u])?;
        containers += tx.execute("DELETE FROM containers WHERE commit_uuid = ?1", [u])?;
        tx.execute("DELETE FROM commit_objects WHERE commit_uuid = ?1", [u])?;
        commits += tx.execute("DELETE FROM commits WHERE uuid = ?1", [u])?;
    }
    let objects = tx.execute(
        "DELETE FROM objects WHERE repository_uuid = ?1 AND uuid NOT IN (SELECT object_uuid FROM commit_objects)",
        [repo],
    )?;
    Ok((commits, objects, containers, skipped, rewound.len()))
}

macro_rules! sizeof {
    ($($name:ident: $t:ty),*) => {
        $(#[no_mangle]
        pub extern "C" fn $name() -> usize {
            std::mem::size_of::<$t>()
        })*
    };
}

sizeof!(
    xtr_timeline_sizeof_byte_slice: Slice,
    xtr_timeline_sizeof_byte_buffer: Buf,
    xtr_timeline_sizeof_new_object: NewObject,
    xtr_timeline_sizeof_create_commit_request: CommitRequest,
    xtr_timeline_sizeof_branch_record: BranchRecord,
    xtr_timeline_sizeof_branch_list_record: BranchListRecord,
    xtr_timeline_sizeof_branch_list_record_list: List<BranchListRecord>,
    xtr_timeline_sizeof_commit_outcome: CommitOutcome,
    xtr_timeline_sizeof_object_record: ObjectRecord,
    xtr_timeline_sizeof_object_record_list: List<ObjectRecord>,
    xtr_timeline_sizeof_container_record: ContainerRecord,
    xtr_timeline_sizeof_commit_record: CommitRecord,
    xtr_timeline_sizeof_commit_record_list: List<CommitRecord>,
    xtr_timeline_sizeof_gc_options: GcOptions,
    xtr_timeline_sizeof_gc_report: GcReport,
    xtr_timeline_sizeof_delete_commits_report: DeleteCommitsReport,
    xtr_timeline_sizeof_repository_stats: RepositoryStats
);

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_store_open_at(path: Slice, out: *mut u64) -> i32 {
    run(|| register(connect(Some(Path::new(text(path)?)))?, out))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_store_open_for_repository(uuid: Slice, out: *mut u64) -> i32 {
    run(|| register(connect(Some(&store_path(text(uuid)?)?))?, out))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_store_path_for_repository(uuid: Slice, out: *mut Buf) -> i32 {
    run(|| put(out, buf(store_path(text(uuid)?)?.to_string_lossy().into_owned())))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_store_open_in_memory(out: *mut u64) -> i32 {
    run(|| register(connect(None)?, out))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_store_checkpoint(h: u64) -> i32 {
    run(|| with(h, |c| Ok(c.query_row("PRAGMA wal_checkpoint(TRUNCATE)", [], |_| Ok(()))?)))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_store_free(h: u64) -> i32 {
    run(|| match lock(&STORES).remove(&h) {
        Some(_) => Ok(()),
        None => fail(INVALID_HANDLE, format!("unknown store handle {h}")),
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_import_bundle(bundle: Slice, new_uuid: Slice) -> i32 {
    run(|| {
        let u = text(new_uuid)?;
        import(Path::new(text(bundle)?), &store_path(u)?, &uuid_arg(u)?)
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_import_bundle_to_path(bundle: Slice, target: Slice, new_uuid: Slice) -> i32 {
    run(|| import(Path::new(text(bundle)?), Path::new(text(target)?), &uuid_arg(text(new_uuid)?)?))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_buffer_free(b: Buf) -> i32 {
    run(|| Ok(free_buf(&b)))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_last_error_message(out: *mut Buf) -> i32 {
    run(|| put(out, buf(LAST_ERROR.with(|l| l.borrow().clone()))))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_repository_open_or_create(
    h: u64,
    uuid: Slice,
    has_uuid: u8,
    name: Slice,
    out: *mut Buf,
) -> i32 {
    run(|| {
        let (uuid, name) = (opt(uuid, has_uuid)?, text(name)?);
        let repo = with(h, |c| {
            let tx = write_tx(c)?;
            let repo = match uuid {
                Some(u) => uuid_arg(u)?,
                None => new_uuid(&tx)?,
            };
            if tx.execute("INSERT OR IGNORE INTO repositories(uuid, name) VALUES (?1, ?2)", [&repo, name])? == 1 {
                let branch = new_uuid(&tx)?;
                tx.execute(
                    "INSERT INTO branches(uuid, repository_uuid, name) VALUES (?1, ?2, 'main')",
                    [&branch, &repo],
                )?;
            }
            tx.commit()?;
            Ok(repo)
        })?;
        put(out, buf(repo))
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_repository_get_main_branch(h: u64, repo: Slice, out: *mut BranchRecord) -> i32 {
    run(|| {
        let repo = text(repo)?;
        let (branch, head) = with(h, |c| {
            need_repo(c, repo)?;
            let row = c
                .query_row(
                    "SELECT uuid, head_uuid FROM branches WHERE repository_uuid = ?1 AND name = 'main'",
                    [repo],
                    |r| Ok((r.get::<_, String>(0)?, r.get::<_, Option<String>>(1)?)),
                )
                .optional()?;
            row.ok_or_else(|| E(NOT_FOUND, format!("repository {repo} has no main branch")))
        })?;
        let (head_uuid, has_head) = opt_buf(head);
        put(out, BranchRecord { branch_uuid: buf(branch), head_uuid, has_head })
    })
}

fn branch_row(r: &Row) -> rusqlite::Result<BranchListRecord> {
    let (head_uuid, has_head) = opt_buf(r.get(2)?);
    Ok(BranchListRecord {
        branch_uuid: buf(r.get::<_, String>(0)?),
        name: buf(r.get::<_, String>(1)?),
        head_uuid,
        has_head,
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_branch_list(h: u64, repo: Slice, out: *mut List<BranchListRecord>) -> i32 {
    run(|| {
        let repo = text(repo)?;
        let rows = with(h, |c| {
            need_repo(c, repo)?;
            let mut st =
                c.prepare("SELECT uuid, name, head_uuid FROM branches WHERE repository_uuid = ?1 ORDER BY rowid")?;
            let rows = st.query_map([repo], branch_row)?.collect::<Result<Vec<_>, _>>()?;
            Ok(rows)
        })?;
        put(out, list(rows))
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_branch_create(
    h: u64,
    repo: Slice,
    name: Slice,
    from_head: Slice,
    has_from_head: u8,
    out: *mut BranchListRecord,
) -> i32 {
    run(|| {
        let (repo, name, from) = (text(repo)?, text(name)?, opt(from_head, has_from_head)?);
        if name.trim().is_empty() {
            return fail(INVALID_ARGUMENT, "branch name is empty");
        }
        let branch = with(h, |c| {
            let tx = write_tx(c)?;
            need_repo(&tx, repo)?;
            let taken = tx
                .query_row("SELECT 1 FROM branches WHERE repository_uuid = ?1 AND name = ?2", [repo, name], |_| Ok(()))
                .optional()?;
            if taken.is_some() {
                return fail(INVALID_ARGUMENT, format!("branch {name} already exists"));
            }
            if let Some(f) = from {
                if commit_repo(&tx, f)? != repo {
                    return fail(INVALID_ARGUMENT, format!("commit {f} belongs to another repository"));
                }
            }
            let uuid = new_uuid(&tx)?;
            tx.execute(
                "INSERT INTO branches(uuid, repository_uuid, name, head_uuid) VALUES (?1, ?2, ?3, ?4)",
                params![uuid, repo, name, from],
            )?;
            tx.commit()?;
            Ok(uuid)
        })?;
        let (head_uuid, has_head) = opt_buf(from.map(str::to_owned));
        put(out, BranchListRecord { branch_uuid: buf(branch), name: buf(name), head_uuid, has_head })
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_branch_list_record_free(r: BranchListRecord) -> i32 {
    run(|| Ok(r.free()))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_branch_record_list_free(l: List<BranchListRecord>) -> i32 {
    run(|| Ok(free_list(l)))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_create(h: u64, req: *const CommitRequest, out: *mut CommitOutcome) -> i32 {
    run(|| {
        let q = req.as_ref().ok_or_else(|| E(NULL_ARGUMENT, "commit request is null".into()))?;
        if q.tier != 0 && q.tier != 1 {
            return fail(INVALID_ARGUMENT, format!("unknown tier {}", q.tier));
        }
        let branch_key = text(q.branch_uuid)?;
        let expected = opt(q.expected_head, q.has_expected_head)?;
        let info = [
            opt(q.message, q.has_message)?,
            opt(q.description, q.has_description)?,
            opt(q.turn_id, q.has_turn_id)?,
            opt(q.step_id, q.has_step_id)?,
            opt(q.conversation_id, q.has_conversation_id)?,
        ];
        let new_objects = items(q.new_objects, q.new_objects_len)?;
        let reused = texts(q.reused_object_uuids, q.reused_object_uuids_len)?;
        let container = match q.has_container {
            0 => None,
            _ => Some((text(q.container_format)?, items(q.container_data.data, q.container_data.len)?)),
        };
        let (commit, branch, fork) = with(h, |c| {
            let tx = write_tx(c)?;
            let row = tx
                .query_row(
                    "SELECT uuid, repository_uuid, name, head_uuid FROM branches WHERE uuid = ?1 OR name = ?1 \
                     ORDER BY uuid = ?1 DESC, rowid LIMIT 1",
                    [branch_key],
                    |r| {
                        Ok((
                            r.get::<_, String>(0)?,
                            r.get::<_, String>(1)?,
                            r.get::<_, String>(2)?,
                            r.get::<_, Option<String>>(3)?,
                        ))
                    },
                )
                .optional()?;
            let (mut branch, repo, name, head) =
                row.ok_or_else(|| E(NOT_FOUND, format!("unknown branch {branch_key}")))?;
            let mut fork = None;
            let prev = match expected {
                Some(e) if Some(e) != head.as_deref() => {
                    if commit_repo(&tx, e)? != repo {
                        return fail(
                            EXPECTED_HEAD_REPOSITORY,
                            format!("expected head {e} belongs to another repository"),
                        );
                    }
                    let new_branch = new_uuid(&tx)?;
                    let new_name = format!("{name}-{}", &new_branch[..8]);
                    tx.execute(
                        "INSERT INTO branches(uuid, repository_uuid, name) VALUES (?1, ?2, ?3)",
                        [&new_branch, &repo, &new_name],
                    )?;
                    branch = new_branch.clone();
                    fork = Some((new_branch, new_name));
                    Some(e.to_owned())
                }
                _ => head,
            };
            let commit = new_uuid(&tx)?;
            tx.execute(
                "INSERT INTO commits(uuid, repository_uuid, branch_uuid, prev_uuid, tier, message, description, turn_id, \
                 step_id, conversation_id, created_at) \
                 VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))",
                params![commit, repo, branch, prev, q.tier, info[0], info[1], info[2], info[3], info[4]],
            )?;
            let mut identities = HashSet::new();
            let mut link = |object: &str, identity: &str| -> R<()> {
                if !identities.insert(identity.to_owned()) {
                    return fail(DUPLICATE_IDENTITY, format!("identity {identity} appears twice in one commit"));
                }
                tx.execute("INSERT INTO commit_objects(commit_uuid, object_uuid) VALUES (?1, ?2)", [&commit, object])?;
                Ok(())
            };
            for o in new_objects {
                let (identity, object) = (text(o.identity_id)?, new_uuid(&tx)?);
                tx.execute(
                    "INSERT INTO objects(uuid, repository_uuid, identity_id, format, payload) VALUES (?1, ?2, ?3, ?4, ?5)",
                    params![object, repo, identity, text(o.format)?, items(o.payload.data, o.payload.len)?],
                )?;
                link(&object, identity)?;
            }
            for &u in &reused {
                let row = tx
                    .query_row("SELECT repository_uuid, identity_id FROM objects WHERE uuid = ?1", [u], |r| {
                        Ok((r.get::<_, String>(0)?, r.get::<_, String>(1)?))
                    })
                    .optional()?;
                let (object_repo, identity) = row.ok_or_else(|| E(NOT_FOUND, format!("unknown object {u}")))?;
                if object_repo != repo {
                    return fail(REUSED_OBJECT_REPOSITORY, format!("object {u} belongs to another repository"));
                }
                link(u, &identity)?;
            }
            if let Some((format, data)) = container {
                tx.execute(
                    "INSERT INTO containers(uuid, commit_uuid, format, data) VALUES (?1, ?2, ?3, ?4)",
                    params![new_uuid(&tx)?, commit, format, data],
                )?;
            }
            tx.execute("UPDATE branches SET head_uuid = ?1 WHERE uuid = ?2", [&commit, &branch])?;
            tx.commit()?;
            Ok((commit, branch, fork))
        })?;
        let forked = fork.is_some() as u8;
        let (new_branch_uuid, new_branch_name) = fork.map_or((NULL_BUF, NULL_BUF), |(u, n)| (buf(u), buf(n)));
        put(
            out,
            CommitOutcome {
                commit_uuid: buf(commit),
                branch_uuid: buf(branch),
                new_branch_uuid,
                new_branch_name,
                forked,
            },
        )
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_get_object(
    h: u64,
    commit: Slice,
    identity: Slice,
    out: *mut ObjectRecord,
) -> i32 {
    run(|| {
        let (commit, identity) = (text(commit)?, text(identity)?);
        let record = with(h, |c| {
            commit_repo(c, commit)?;
            let sql = format!("{OBJECT_QUERY} AND o.identity_id = ?2");
            Ok(c.query_row(&sql, [commit, identity], object_row).optional()?)
        })?;
        put(
            out,
            record.unwrap_or(ObjectRecord {
                object_uuid: NULL_BUF,
                identity_id: NULL_BUF,
                format: NULL_BUF,
                payload: NULL_BUF,
                found: 0,
            }),
        )
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_object_record_free(r: ObjectRecord) -> i32 {
    run(|| Ok(r.free()))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_list_objects(h: u64, commit: Slice, out: *mut List<ObjectRecord>) -> i32 {
    run(|| {
        let commit = text(commit)?;
        let rows = with(h, |c| {
            commit_repo(c, commit)?;
            let mut st = c.prepare(&format!("{OBJECT_QUERY} ORDER BY co.rowid"))?;
            let rows = st.query_map([commit], object_row)?.collect::<Result<Vec<_>, _>>()?;
            Ok(rows)
        })?;
        put(out, list(rows))
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_object_record_list_free(l: List<ObjectRecord>) -> i32 {
    run(|| Ok(free_list(l)))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_get_container(h: u64, commit: Slice, out: *mut ContainerRecord) -> i32 {
    run(|| {
        let commit = text(commit)?;
        let record = with(h, |c| {
            commit_repo(c, commit)?;
            let row = c
                .query_row(
                    "SELECT uuid, commit_uuid, format, data FROM containers WHERE commit_uuid = ?1",
                    [commit],
                    |r| {
                        Ok(ContainerRecord {
                            container_uuid: buf(r.get::<_, String>(0)?),
                            commit_uuid: buf(r.get::<_, String>(1)?),
                            format: buf(r.get::<_, String>(2)?),
                            data: buf(r.get::<_, Vec<u8>>(3)?),
                            found: 1,
                        })
                    },
                )
                .optional()?;
            Ok(row)
        })?;
        put(
            out,
            record.unwrap_or(ContainerRecord {
                container_uuid: NULL_BUF,
                commit_uuid: NULL_BUF,
                format: NULL_BUF,
                data: NULL_BUF,
                found: 0,
            }),
        )
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_container_record_free(r: ContainerRecord) -> i32 {
    run(|| Ok(r.free()))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_log(
    h: u64,
    branch: Slice,
    include_checkpoints: u8,
    out: *mut List<CommitRecord>,
) -> i32 {
    run(|| {
        let branch = text(branch)?;
        let rows = with(h, |c| {
            let known = c.query_row("SELECT 1 FROM branches WHERE uuid = ?1", [branch], |_| Ok(())).optional()?;
            known.ok_or_else(|| E(NOT_FOUND, format!("unknown branch {branch}")))?;
            commits(
                c,
                "WITH RECURSIVE chain(uuid, depth) AS (
                   SELECT head_uuid, 0 FROM branches WHERE uuid = ?1 AND head_uuid IS NOT NULL
                   UNION ALL SELECT c.prev_uuid, chain.depth + 1 FROM chain JOIN commits c ON c.uuid = chain.uuid
                   WHERE c.prev_uuid IS NOT NULL)
                 SELECT {cols} FROM chain JOIN commits c ON c.uuid = chain.uuid
                 WHERE ?2 OR c.tier <> 0 ORDER BY chain.depth",
                params![branch, include_checkpoints != 0],
            )
        })?;
        put(out, list(rows))
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_list(h: u64, repo: Slice, out: *mut List<CommitRecord>) -> i32 {
    run(|| {
        let repo = text(repo)?;
        let rows = with(h, |c| {
            need_repo(c, repo)?;
            commits(c, "SELECT {cols} FROM commits c WHERE c.repository_uuid = ?1 ORDER BY c.rowid", [repo])
        })?;
        put(out, list(rows))
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_record_free(r: CommitRecord) -> i32 {
    run(|| Ok(r.free()))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_commit_record_list_free(l: List<CommitRecord>) -> i32 {
    run(|| Ok(free_list(l)))
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_checkpoint_promote(
    h: u64,
    checkpoint: Slice,
    message: Slice,
    description: Slice,
    has_description: u8,
    turn_id: Slice,
    out: *mut CommitRecord,
) -> i32 {
    run(|| {
        let (uuid, message, description, turn) =
            (text(checkpoint)?, text(message)?, opt(description, has_description)?, text(turn_id)?);
        let record = with(h, |c| {
            let tx = write_tx(c)?;
            let row = tx
                .query_row(
                    "SELECT c.tier, b.head_uuid FROM commits c LEFT JOIN branches b ON b.uuid = c.branch_uuid WHERE c.uuid = ?1",
                    [uuid],
                    |r| Ok((r.get::<_, i32>(0)?, r.get::<_, Option<String>>(1)?)),
                )
                .optional()?;
            let (tier, head) = row.ok_or_else(|| E(NOT_FOUND, format!("unknown commit {uuid}")))?;
            if tier != 0 {
                return fail(NOT_CHECKPOINT, format!("commit {uuid} is not a checkpoint"));
            }
            if head.as_deref() != Some(uuid) {
                return fail(CHECKPOINT_NOT_HEAD, format!("checkpoint {uuid} is not the head of its branch"));
            }
            tx.execute(
                "UPDATE commits SET tier = 1, message = ?2, description = ?3, turn_id = ?4 WHERE uuid = ?1",
                params![uuid, message, description, turn],
            )?;
            let record = commits(&tx, "SELECT {cols} FROM commits c WHERE c.uuid = ?1", [uuid])?.pop();
            tx.commit()?;
            record.ok_or_else(|| E(NOT_FOUND, format!("unknown commit {uuid}")))
        })?;
        put(out, record)
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_gc(h: u64, repo: Slice, options: *const GcOptions, out: *mut GcReport) -> i32 {
    run(|| {
        let o = options.as_ref().ok_or_else(|| E(NULL_ARGUMENT, "gc options are null".into()))?;
        let repo = text(repo)?;
        let conversations = texts(o.protect_conversation_ids, o.protect_conversation_ids_len)?;
        let turns = texts(o.protect_turn_ids, o.protect_turn_ids_len)?;
        let after = opt(o.protect_created_after, o.has_protect_created_after)?;
        if conversations.is_empty() && turns.is_empty() && after.is_none() {
            return fail(MISSING_GC_FILTER, "gc needs at least one protection filter");
        }
        let report = with(h, |c| {
            let tx = write_tx(c)?;
            need_repo(&tx, repo)?;
            let mut st = tx.prepare(
                "SELECT uuid, conversation_id, turn_id, coalesce(?2 IS NOT NULL AND julianday(created_at) > julianday(?2), 0)
                 FROM commits WHERE repository_uuid = ?1 AND tier = 0",
            )?;
            let rows = st
                .query_map(params![repo, after], |r| {
                    Ok((
                        r.get::<_, String>(0)?,
                        r.get::<_, Option<String>>(1)?,
                        r.get::<_, Option<String>>(2)?,
                        r.get::<_, bool>(3)?,
                    ))
                })?
                .collect::<Result<Vec<_>, _>>()?;
            drop(st);
            let protected = |v: &Option<String>, list: &[&str]| v.as_deref().map_or(false, |v| list.contains(&v));
            let doomed: Vec<&str> = rows
                .iter()
                .filter(|(_, conv, turn, recent)| {
                    !recent && !protected(conv, &conversations) && !protected(turn, &turns)
                })
                .map(|r| r.0.as_str())
                .collect();
            let (deleted, objects, _, _, rewound) = remove(&tx, repo, &doomed)?;
            tx.commit()?;
            Ok(GcReport { deleted_checkpoints: deleted, deleted_objects: objects, rewound_branches: rewound })
        })?;
        put(out, report)
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_delete_commits(
    h: u64,
    repo: Slice,
    uuids: *const Slice,
    uuids_len: usize,
    out: *mut DeleteCommitsReport,
) -> i32 {
    run(|| {
        let (repo, uuids) = (text(repo)?, texts(uuids, uuids_len)?);
        let report = with(h, |c| {
            let tx = write_tx(c)?;
            need_repo(&tx, repo)?;
            let (deleted_commits, deleted_objects, deleted_containers, skipped, _) = remove(&tx, repo, &uuids)?;
            tx.commit()?;
            Ok(DeleteCommitsReport { deleted_commits, deleted_objects, deleted_containers, skipped })
        })?;
        put(out, report)
    })
}

#[no_mangle]
pub unsafe extern "C" fn xtr_timeline_repository_stats(h: u64, repo: Slice, out: *mut RepositoryStats) -> i32 {
    run(|| {
        let repo = text(repo)?;
        let stats = with(h, |c| {
            need_repo(c, repo)?;
            Ok(c.query_row(
                "SELECT (SELECT coalesce(sum(length(payload)), 0) FROM objects WHERE repository_uuid = ?1),
                   (SELECT coalesce(sum(length(k.data)), 0) FROM containers k JOIN commits c ON c.uuid = k.commit_uuid
                    WHERE c.repository_uuid = ?1),
                   (SELECT count(*) FROM commits WHERE repository_uuid = ?1 AND tier = 1),
                   (SELECT count(*) FROM commits WHERE repository_uuid = ?1 AND tier = 0),
                   (SELECT count(*) FROM objects WHERE repository_uuid = ?1),
                   (SELECT count(*) FROM containers k JOIN commits c ON c.uuid = k.commit_uuid WHERE c.repository_uuid = ?1)",
                [repo],
                |r| {
                    let (object_bytes, container_bytes) = (r.get::<_, i64>(0)? as u64, r.get::<_, i64>(1)? as u64);
                    Ok(RepositoryStats {
                        object_bytes,
                        container_bytes,
                        total_bytes: object_bytes + container_bytes,
                        commits: r.get::<_, i64>(2)? as usize,
                        checkpoints: r.get::<_, i64>(3)? as usize,
                        objects: r.get::<_, i64>(4)? as usize,
                        containers: r.get::<_, i64>(5)? as usize,
                    })
                },
            )?)
        })?;
        put(out, stats)
    })
}
