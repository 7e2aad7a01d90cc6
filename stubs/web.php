<?php
// Stand-in for the web page that CaltaVex posts to, which cannot be had here; not the real page.
// Start: php -S 127.0.0.1:8080 stubs/web.php
// Reads the messages from messages.txt beside it, one a line: ID, SUBNET, DATE, PARRENT, TEXT split by tabs.
// A POST of field "message" = N gets the LIST of those whose ID is above N, or "empty".
$n = (int)($_POST['message'] ?? 0);
$e = fn($v) => htmlspecialchars($v, ENT_QUOTES | ENT_XML1, 'UTF-8');
$items = '';
foreach (file(__DIR__ . '/messages.txt', FILE_IGNORE_NEW_LINES | FILE_SKIP_EMPTY_LINES) as $line) {
    [$id, $subnet, $date, $parrent, $text] = explode("\t", $line);
    if ((int)$id > $n)
        $items .= sprintf('<ITEM ID="%d" SUBNET="%s" DATE="%s" PARRENT="%s" TEXT="%s" />',
                          $id, $e($subnet), $e($date), $e($parrent), $e($text));
}
echo $items === '' ? 'empty' : '<?xml version="1.0" encoding="UTF-8"?><LIST version="3.2.1">' . $items . '</LIST>';
