-- The points database on MariaDB: run once as the server's root (sudo mariadb < AliIntegral.sql).
CREATE DATABASE IF NOT EXISTS pt;
CREATE USER IF NOT EXISTS 'pt'@'localhost' IDENTIFIED BY 'pt';
GRANT ALL ON pt.* TO 'pt'@'localhost';
USE pt;

CREATE TABLE IF NOT EXISTS Options (OptionName VARCHAR(50) PRIMARY KEY, OptionValue VARCHAR(255));
CREATE TABLE IF NOT EXISTS CustomerVip (Vip VARCHAR(50) PRIMARY KEY, MobileTel VARCHAR(20), VipGrade VARCHAR(20));
CREATE TABLE IF NOT EXISTS VipGrade (VipGrade VARCHAR(20) PRIMARY KEY, TaobaoVipGradeSN INT);
-- 积分流水: 得分为正, 用分为负
CREATE TABLE IF NOT EXISTS VipIntegral (Id INT AUTO_INCREMENT PRIMARY KEY, Vip VARCHAR(50), BillDate DATETIME, Integral DECIMAL(18, 2));

-- 每个 VipTable 中的卡号一行: 日期内的积分合计; ReturnUsable = 1 为可用积分, 0 为所得积分
DROP PROCEDURE IF EXISTS p_VipGetIntegral;
DELIMITER //
CREATE PROCEDURE p_VipGetIntegral(VipTable VARCHAR(64), StartDate VARCHAR(10), EndDate VARCHAR(10), ReturnUsable BOOLEAN)
BEGIN
  SET @sql = CONCAT('SELECT t.Vip, COALESCE(SUM(i.Integral), 0) AS Integral FROM `', VipTable, '` t',
    ' LEFT JOIN VipIntegral i ON i.Vip = t.Vip AND DATE(i.BillDate) BETWEEN ? AND ? AND (? OR i.Integral > 0) GROUP BY t.Vip');
  SET @s = StartDate, @e = EndDate, @u = ReturnUsable;
  PREPARE stmt FROM @sql;
  EXECUTE stmt USING @s, @e, @u;
  DEALLOCATE PREPARE stmt;
END //
DELIMITER ;
