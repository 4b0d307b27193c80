// End-to-end: the real exe under Mono and Xvfb, its page in Debian's Chromium, the stand-ins in stubs/.
// tests/run starts the backend stand-in and sets QUANTUMVAULT_BACKEND, QUANTUMVAULT_MAILBOX, PATH and DISPLAY.
import { test, before, after, afterEach } from 'node:test';
import assert from 'node:assert/strict';
import { spawn, execFileSync } from 'node:child_process';
import { mkdtempSync, readFileSync, writeFileSync, mkdirSync, rmSync, readdirSync, existsSync } from 'node:fs';
import { tmpdir, homedir } from 'node:os';
import { join } from 'node:path';
import { chromium } from 'playwright-core';

const root = new URL('..', import.meta.url).pathname;
const exe = join(root, 'bin/Debug/net48/QuantumVault.exe');
const password = 'Quantum2026';
let browser;
const running = [];

before(async () => {
  browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--headless', '--no-sandbox', '--disable-gpu', '--disable-quic',
    '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'] });
});
after(() => browser.close());
afterEach(() => { for (const app of running.splice(0)) app.child.kill(); });

// Starts the program with its own home folder and opens the address it prints in Chromium.
async function start() {
  const home = mkdtempSync(join(tmpdir(), 'qv-home-'));
  const env = { ...process.env, HOME: home, XDG_CONFIG_HOME: process.env.XDG_CONFIG_HOME || join(homedir(), '.config') };
  delete env.XDG_DATA_HOME;
  const child = spawn('mono', [exe], { env });
  const app = { child, home, output: '', folder: join(home, '量子文件加密') };
  child.stdout.on('data', d => { app.output += d; });
  child.stderr.on('data', d => { app.output += d; });
  running.push(app);
  app.address = await until(() => (app.output.match(/page: (http:\S+)/) || [])[1]);
  app.page = await browser.newPage();
  await app.page.goto(app.address);
  await app.page.waitForFunction(() => document.querySelector('#version').textContent !== '');
  return app;
}

async function until(check, what = 'condition') {
  for (let i = 0; i < 300; i++) { const value = check(); if (value) return value; await new Promise(r => setTimeout(r, 100)); }
  throw new Error('timed out waiting for ' + what);
}

async function message(app, text) {
  await app.page.waitForFunction(t => document.querySelector('#message').textContent.includes(t), text, { timeout: 30000 });
}

async function click(app, label, text) { await app.page.click(`button:text-is("${label}")`); if (text) await message(app, text); }

async function fill(app, fields) { for (const [id, value] of Object.entries(fields)) await app.page.fill('#' + id, value); }

function mail(email, purpose) { return readFileSync(join(process.env.QUANTUMVAULT_MAILBOX, email + '.' + purpose), 'utf8'); }

const newMail = () => `u${Date.now()}${Math.floor(Math.random() * 1e6)}@example.com`;

// Signs up from the page and runs the service check until the files section is offered.
async function signUp(app, email = newMail()) {
  await fill(app, { mail: email, password, confirm: password });
  await click(app, '获取注册验证码', '验证码已发送到邮箱。');
  await fill(app, { code: mail(email, 'signup') });
  await click(app, '注册', '注册成功。');
  await click(app, '开始检测', '量子安全服务可用。');
  return email;
}

// Posts a raw message as the page's script would and waits for the reply with that id.
function raw(app, request) {
  return app.page.evaluate(request => new Promise(resolve => {
    window.chrome.webview.addEventListener('message', e => { if (String(e.data.id) === request.id) resolve(e.data); });
    window.chrome.webview.postMessage(request);
  }), request);
}

async function drop(app, name, content) {
  await app.page.evaluate(([name, bytes]) => {
    const data = new DataTransfer();
    data.items.add(new File([new Uint8Array(bytes)], name));
    document.querySelector('#drop').dispatchEvent(new DragEvent('drop', { dataTransfer: data, bubbles: true, cancelable: true }));
  }, [name, Array.from(Buffer.from(content))]);
  await app.page.waitForFunction(n => document.querySelector('#fileName').textContent === n, name);
}

// Visible X windows with exactly this name; Mono's dialogs and buttons are windows named by their text.
function windows(name) {
  let ids;
  try { ids = execFileSync('xdotool', ['search', '--onlyvisible', '--name', '.']).toString().trim().split('\n'); } catch { return []; }
  return ids.filter(id => execFileSync('xdotool', ['getwindowname', id]).toString().trim() === name);
}

const findWindow = name => until(() => windows(name)[0], name);

// Types into the file dialog that a request opened, as a person would.
async function answerFileDialog(path) {
  const dialog = await findWindow('Open');
  await new Promise(r => setTimeout(r, 500));
  execFileSync('xdotool', ['windowfocus', '--sync', dialog]);
  execFileSync('xdotool', ['type', '--delay', '20', path]);
  execFileSync('xdotool', ['key', 'Return']);
}

async function pressButton(label) {
  execFileSync('xdotool', ['mousemove', '--window', await findWindow(label), '5', '5', 'click', '1']);
}

test('start shows the version and the output folder', async () => {
  const app = await start();
  assert.match(await app.page.textContent('#version'), /^版本 1\.0\.0 · Windows x64$/);
  assert.equal(await app.page.inputValue('#directory'), app.folder);
  assert.equal(await app.page.title(), '量子文件加密');
  assert.equal(windows('量子文件加密').length, 1);
});

test('code, sign-up and the service check reach ready', async () => {
  const app = await start();
  await signUp(app);
  assert.ok(await app.page.isVisible('#drop'));
});

test('sign-in and sign-out', async () => {
  const app = await start();
  const email = await signUp(app);
  await click(app, '退出登录', '已退出登录。');
  assert.ok(await app.page.isVisible('button:text-is("登录")'));
  await fill(app, { mail: email, password, confirm: password });
  await click(app, '登录', '已登录。');
  assert.ok(await app.page.isVisible('#drop'));
});

test('change password', async () => {
  const app = await start();
  const email = await signUp(app);
  await fill(app, { oldPassword: password, newPassword: 'Changed2026', newConfirm: 'Changed2026' });
  await click(app, '修改密码', '密码已修改。');
  await click(app, '退出登录', '已退出登录。');
  await fill(app, { mail: email, password, confirm: password });
  await click(app, '登录', '邮箱或密码有误。');
  await fill(app, { password: 'Changed2026', confirm: 'Changed2026' });
  await click(app, '登录', '已登录。');
});

test('reset password', async () => {
  const app = await start();
  const email = await signUp(app);
  await click(app, '退出登录', '已退出登录。');
  await fill(app, { mail: email, password: 'Reset2026x', confirm: 'Reset2026x', code: '000000' });
  await click(app, '获取重置验证码', '重置验证码已发送到邮箱。');
  await click(app, '重置密码', '验证码无效或已过期');
  await fill(app, { code: mail(email, 'reset') });
  await click(app, '重置密码', '密码已重置，请登录。');
  await click(app, '登录', '已登录。');
});

test('sample, encrypt, then decrypt', async () => {
  const app = await start();
  await signUp(app);
  await click(app, '示例文件');
  await app.page.waitForFunction(() => document.querySelector('#fileName').textContent === '量子文件加密示例.txt');
  await click(app, '加密', '已保存到 ' + join(app.folder, '我的密文'));
  assert.equal(await app.page.textContent('#fileKind'), '量子密文包');
  await click(app, '解密', '已保存到 ' + join(app.folder, '已解密'));
  assert.equal(readFileSync(join(app.folder, '已解密', '量子文件加密示例.txt'), 'utf8'), readFileSync(join(root, 'assets', '量子文件加密示例.txt'), 'utf8'));
});

test('share to a second account who decrypts it', async () => {
  const alice = await start(), bob = await start();
  await signUp(alice);
  const bobMail = await signUp(bob);
  await drop(alice, '合同.txt', '只给收件人看');
  await fill(alice, { recipient: bobMail });
  await click(alice, '分享给他人', '分享包已保存到 ' + join(alice.folder, '分享给他人'));
  const [shared] = readdirSync(join(alice.folder, '分享给他人')).filter(n => n.endsWith('.qbox'));
  // The sender can't open the recipient's package.
  await click(alice, '解密', '当前账号没有打开或分享这份文件的权限。');
  await drop(bob, shared, readFileSync(join(alice.folder, '分享给他人', shared)));
  await click(bob, '解密', '已保存到');
  assert.equal(readFileSync(join(bob.folder, '已解密', '合同.txt'), 'utf8'), '只给收件人看');
});

test('drop a file', async () => {
  const app = await start();
  await signUp(app);
  await drop(app, '拖入.txt', 'hello');
  assert.equal(await app.page.textContent('#fileSize'), '5 字节');
  assert.equal(await app.page.textContent('#fileKind'), '普通文件');
});

test('reveal shows the result in its folder', async () => {
  const app = await start();
  await signUp(app);
  await click(app, '示例文件');
  await click(app, '加密', '已保存到');
  await click(app, '在文件夹中显示');
  const [name] = readdirSync(join(app.folder, '我的密文'));
  await until(() => app.output.includes('explorer.exe: select ' + join(app.folder, '我的密文', name)), 'explorer.exe');
});

test('pick a file and a folder through Mono dialogs', async () => {
  const app = await start();
  await signUp(app);
  const file = join(mkdtempSync(join(tmpdir(), 'qv-pick-')), 'picked.txt');
  writeFileSync(file, 'picked');
  await click(app, '选择文件');
  await answerFileDialog(file);
  await app.page.waitForFunction(() => document.querySelector('#fileName').textContent === 'picked.txt');
  // A folder that doesn't exist leaves the dialog at the folder in use, which OK then returns.
  await fill(app, { directory: join(tmpdir(), 'qv-missing') });
  await click(app, '选择文件夹');
  await pressButton('OK');
  await app.page.waitForFunction(f => document.querySelector('#directory').value === f, app.folder);
});

test('saveFolder refuses paths without a drive letter', async () => {
  const app = await start();
  await fill(app, { directory: tmpdir() });
  await click(app, '保存', '请填写本机文件夹的完整路径，或使用“选择文件夹”。');
});

test('closing the window signs out', async () => {
  const logouts = () => (readFileSync(join(root, 'bin/backend-tests.log'), 'utf8').match(/logout HTTP\/1\.\d" 200/g) || []).length;
  const app = await start();
  await signUp(app);
  const before = logouts();
  execFileSync('python3', [join(root, 'tests/close-window.py'), windows('量子文件加密')[0]]);
  await until(() => app.child.exitCode !== null, 'exit');
  assert.equal(logouts(), before + 1);
});

test('rules: busy, unknown action, a file removed or changed after it was picked', async () => {
  const app = await start();
  await signUp(app);
  const pick = raw(app, { id: '901', action: 'pick' });
  await findWindow('Open');
  const busy = await raw(app, { id: '902', action: 'versionInfo' });
  assert.deepEqual([busy.ok, busy.code, busy.error], [false, 'busy', '正在处理上一项操作。']);
  await pressButton('Cancel');
  assert.equal((await pick).ok, true);
  const unknown = await raw(app, { id: '903', action: 'format' });
  assert.deepEqual([unknown.ok, unknown.error], [false, '无法识别的操作。']);
  const drops = join(tmpdir(), 'QuantumVault-drops'), dropped = name => join(drops, readdirSync(drops).find(d => existsSync(join(drops, d, name))), name);
  const removed = `removed-${Date.now()}.txt`, changed = `changed-${Date.now()}.txt`;
  await drop(app, removed, 'soon gone');
  rmSync(dropped(removed));
  await click(app, '加密', '文件已移动或删除，请重新选择。');
  // A plain file that now starts like a package no longer fits encrypt.
  await drop(app, changed, 'plain');
  writeFileSync(dropped(changed), Buffer.from([81, 66, 79, 88, 1]));
  await click(app, '加密', '文件类型已变化，请重新选择。');
});
