# 烽火假人 install script. Writes the bot scripts of this package into
# <ServerRoot>\Mir200\Envir and hooks them into QManage.txt, RobotManage.txt and AutoRunRobot.txt
# between the marker lines; a repair replaces the earlier hook blocks. Every file it writes is GBK
# with LF line endings. Runs under Windows PowerShell and under pwsh.
param(
    [Parameter(Mandatory = $true)][string]$ServerRoot,
    [int]$AITimer = 210,
    [int]$ClearTimer = 211,
    [int]$ReturnTimer = 91,
    [int]$PKTimer = 93,
    [int]$ExpTimer = 212,
    [int]$DummyCount = 20,
    [int]$LoginInterval = 15,
    [switch]$SkipDummyConfigReset
)

$ErrorActionPreference = 'Stop'
try { [Text.Encoding]::RegisterProvider([Text.CodePagesEncodingProvider]::Instance) } catch { }
$gbk = [Text.Encoding]::GetEncoding(936)
[Console]::OutputEncoding = $gbk

$begin = '; 烽火假人 移植 BEGIN'
$end = '; 烽火假人 移植 END'

function Read-Gbk([string]$path) { return [IO.File]::ReadAllText($path, $gbk).Replace("`r`n", "`n") }
function Write-Gbk([string]$path, [string]$text) { [IO.File]::WriteAllText($path, $text.Replace("`r`n", "`n"), $gbk) }

# Drops every earlier hook block, then puts $labelBlock right after the "{" of $label and
# $tailBlock before the first label of the file, each between the marker lines.
function Set-Hook([string]$path, [string]$tailBlock, [string]$label, [string]$labelBlock) {
    if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { throw "缺少文件：$path" }
    $text = Read-Gbk $path
    $text = [Regex]::Replace($text, '(?ms)^' + [Regex]::Escape($begin) + '[^\n]*\n.*?^' + [Regex]::Escape($end) + '[^\n]*(\n|\z)', '')
    if ($label) {
        $hook = $begin + "`n" + $labelBlock.Trim() + "`n" + $end + "`n"
        $open = [Regex]::Match($text, '(?mi)^' + [Regex]::Escape($label) + '[ \t]*\n\{[ \t]*\n')
        if ($open.Success) { $text = $text.Insert($open.Index + $open.Length, $hook) }
        else { $text = $text.TrimEnd() + "`n`n" + $label + "`n{`n" + $hook + "}`n" }
    }
    # The other block goes before the first label, so that no label of the server's own runs into
    # the marker line and the delete job keeps every label it does not add.
    $block = $begin + "`n" + $tailBlock.Trim() + "`n" + $end + "`n"
    $first = [Regex]::Match($text, '(?m)^[ \t]*\[@')
    if ($first.Success) { $text = $text.Insert($first.Index, $block + "`n") }
    else { $text = $text.TrimEnd() + "`n`n" + $block }
    Write-Gbk $path $text
}

$mir200 = [IO.Path]::Combine($ServerRoot, 'Mir200')
$envir = [IO.Path]::Combine($mir200, 'Envir')
if (-not (Test-Path -LiteralPath $envir -PathType Container)) {
    Write-Output "目标服没有 Mir200\Envir：$envir"
    exit 1
}

try {
    # The package's own files are written afresh from the UTF-8 templates.
    $source = [IO.Path]::Combine((Split-Path -Parent $PSScriptRoot), '01_Mir200', 'Envir')
    foreach ($file in Get-ChildItem -LiteralPath $source -Recurse -File) {
        $relative = $file.FullName.Substring($source.Length).TrimStart('\', '/')
        $target = [IO.Path]::Combine($envir, $relative)
        [IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($target)) | Out-Null
        Write-Gbk $target ([IO.File]::ReadAllText($file.FullName, [Text.Encoding]::UTF8))
    }
    $dummyDir = [IO.Path]::Combine($envir, 'QuestDiary', '烽火假人')
    $configDir = [IO.Path]::Combine($dummyDir, '假人配置')
    [IO.Directory]::CreateDirectory($configDir) | Out-Null
    [IO.Directory]::CreateDirectory([IO.Path]::Combine($dummyDir, '假人穿戴', '穿戴列表')) | Out-Null
    if (-not $SkipDummyConfigReset) {
        Get-ChildItem -LiteralPath $configDir -File | Remove-Item -Force
        Write-Output '已清空旧假人配置。'
    }
    Write-Output "假人脚本已写入：$dummyDir"

    $qmanage = [IO.Path]::Combine($envir, 'MapQuest_Def', 'QManage.txt')
    $login = @"
#IF
EQUAL G479 0
#ACT
; 假人全局变量：第一次登录时初始化
MOV G471 1
MOV G478 0
MOV G479 $DummyCount
MOVR G391 2 3
MOV G417 0
MOV G364 0
MOV A92 8
MOVR P1 320 339
MOVR P2 321 340
#IF
ISDUMMY
#ACT
#CALL [\烽火假人\假人登录.txt] @假人登录
BREAK
"@
    $timers = @"
[@OnTimer$ExpTimer]
{
#IF
ISDUMMY
CHECKLEVELEX < 80
#ACT
CHANGEEXP + 0
SETAUTOGETEXP 1 0 0 * 0
}

[@OnTimer$AITimer]
{
#IF
ISDUMMY
#ACT
#CALL [\烽火假人\假人控制.txt] @一号控制-A
}

[@OnTimer$ClearTimer]
{
#IF
ISDUMMY
#ACT
#CALL [\烽火假人\自定义功能\假人清包.txt] @假人清包
}

[@OnTimer$PKTimer]
{
#IF
ISDUMMY
#ACT
#CALL [\烽火假人\假人控制.txt] @假人回城处理
}

[@OnTimer$ReturnTimer]
{
#IF
ISDUMMY
NOT ISONMAP New33
#ACT
SetOffTimer $ReturnTimer
MAPMOVE New33 330 331
}
"@
    Set-Hook $qmanage $timers '[@Login]' $login

    $robotDef = [IO.Path]::Combine($envir, 'Robot_def')
    Set-Hook ([IO.Path]::Combine($robotDef, 'RobotManage.txt')) @"
[@假人系统触发]
{
#IF
EQUAL G478 0
SMALL G479 1
#ACT
BREAK
#IF
SMALL G478 <`$STR(G479)>
#ACT
INC G478 1
MOVR P1 320 339
MOVR P2 321 340
DUMMYLOGON New33 <`$STR(P1)> <`$STR(P2)> 1
}
"@
    Set-Hook ([IO.Path]::Combine($robotDef, 'AutoRunRobot.txt')) "#AutoRun NPC SEC $LoginInterval @假人系统触发"
    Write-Output '已挂接 QManage.txt、RobotManage.txt、AutoRunRobot.txt。'
    exit 0
}
catch {
    Write-Output "安装失败：$($_.Exception.Message)"
    exit 1
}
